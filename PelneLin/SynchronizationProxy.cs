using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using ESSInterfaces;
using Microsoft.VisualStudio.Threading;
using StreamJsonRpc;

namespace PelneLin
{
    /// <summary>
    /// Wraps the decorated object so all calls are protected by a semaphore.
    /// NB not thread-safe and must be called on the UI thread to run in sequence.
    /// This is for classes entirely tied to the UI thread.
    /// 
    /// This is implemented using a proxy so the JSON-RPC handling is inside the semaphore.
    /// </summary>
    public class SynchronizationProxy<T> : DispatchProxy
    {
        private T? _decorated;
        private SemaphoreSlim? _semaphore;
        private bool _exemptFromEmergencyStopGate = false;

        /// <summary>
        /// Task&lt;T&gt; methods must return a Task of the exact type, so the object task is
        /// adapted through Convert by reflection.
        /// </summary>
        protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
        {
            Task<object?> task = ExecuteAsync(targetMethod!, args);
            Type returnType = targetMethod!.ReturnType;
            if (returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))
            {
                // Target method was "Task<T> someMethod()" not "Task someMethod()"
                return typeof(SynchronizationProxy<T>)
                    .GetMethod(nameof(Convert), BindingFlags.NonPublic | BindingFlags.Static)!
                    .MakeGenericMethod(returnType.GetGenericArguments()[0])
                    .Invoke(null, new object?[] { task });
            }
            return task;
        }

        private static async Task<TResult> Convert<TResult>(Task<object?> task)
        {
            object? result = await task;
            if (result != null)
            {
                return (TResult)result;
            }
            return default(TResult)!;
        }

        private async Task<object?> ExecuteAsync(MethodInfo targetMethod, object?[]? args)
        {
            // One call at a time: each call runs, including its awaited task, while holding the
            // semaphore.
            await _semaphore!.WaitAsync();
            try
            {
                // During an emergency stop, non-exempt calls warn and return null without running.
                if (CrashDialog.emergencyStop && !_exemptFromEmergencyStopGate)
                {
                    CrashDialog.emergencyStopWithWarning(OnWarning.unattributed);
                    return null;
                }
                try
                {
                    object? result = targetMethod.Invoke(_decorated, args);
                    // await Task-returning returns
                    if (result is Task task)
                    {
                        await task;
                        // Get Result property if it's a Task<T>
                        return task.GetType().GetProperty("Result")?.GetValue(task);
                    }
                    // Handle non-Task returns
                    return result;
                }
                catch (Exception exception)
                {
                    // Reflection wraps thrown errors in TargetInvocationException; the inner one
                    // is reported. Failures return null instead of throwing to the caller.
                    CrashDialog.ShowCrashDialog_NonFatal(exception is TargetInvocationException && exception.InnerException != null ? exception.InnerException : exception);
                    return null;
                }
            }
            finally
            {
                _semaphore.Release();
            }
        }

        public static T Create(T decorated, SemaphoreSlim semaphore, bool exemptFromEmergencyStopGate = false)
        {
            T proxy = DispatchProxy.Create<T, SynchronizationProxy<T>>();
            ((SynchronizationProxy<T>)(object)proxy!)._decorated = decorated;
            ((SynchronizationProxy<T>)(object)proxy!)._semaphore = semaphore;
            ((SynchronizationProxy<T>)(object)proxy!)._exemptFromEmergencyStopGate = exemptFromEmergencyStopGate;
            return proxy;
        }
    }
}
