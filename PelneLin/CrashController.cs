/*
 * Turns a crash report from the client into a local crash dialog; each method forwards to
 * CrashDialog and returns an already completed task.
 */
using ESSInterfaces;

namespace PelneLin
{
    public class CrashController : ESSInterfaces.ICrashController
    {
        public Task reportClientCrash(string typeName, string message, string stack, bool isFatal)
        {
            // The dump is the exception kind, type name and message, a blank line, then the stack
            // or a placeholder when it is null or empty.
            string dump =
                (Program.clientKind == "vs" ? "Visual Studio extension exception" : "TypeScript exception")
                + $" ({typeName}): {message}"
                + $"\r\n\r\n{(String.IsNullOrEmpty(stack) ? "(no stack trace available)" : stack)}";
            dump += "\r\n\r\nAbout PelneLin:\r\n" + CoreUtils.getAboutText();
            CrashDialog.ShowCrashDialog_Client(new Exception(message) { Data = { ["com.solmeria.crashdump"] = dump } }, isFatal);
            return Task.CompletedTask;
        }

        public Task reEnable()
        {
            CrashDialog.reEnable();
            return Task.CompletedTask;
        }
    }
}
