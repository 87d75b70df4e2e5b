/*
 * Checks that Tick handlers run only while Program.semaphore is held, by recording any tick that
 * finds its count nonzero, and that no tick arrives once Stop has taken effect.
 */
namespace PelneLin.Tests;

public class DispatcherTimerTests
{
    [Fact]
    public async Task TicksRunUnderTheProgramSemaphoreUntilStopped()
    {
        var ticked = new SemaphoreSlim(0);
        bool heldSemaphore = true;
        using var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
        timer.Tick += (sender, e) =>
        {
            heldSemaphore &= Program.semaphore.CurrentCount == 0;
            ticked.Release();
        };
        timer.Start();
        Assert.True(await ticked.WaitAsync(5000));
        Assert.True(await ticked.WaitAsync(5000));
        timer.Stop();
        await Task.Delay(100);
        // Drains the ticks released before the stop took effect, so the final wait counts only
        // ticks that come after it.
        while (ticked.CurrentCount > 0)
        {
            await ticked.WaitAsync();
        }
        Assert.False(await ticked.WaitAsync(200));
        Assert.True(heldSemaphore);
    }
}
