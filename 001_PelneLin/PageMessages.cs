using Newtonsoft.Json;

namespace PelneLin
{
    /// <summary>
    /// The text of the messages between the search page and the back end: a JSON array whose first
    /// element names the command and the rest are its arguments, e.g. ["setQuery","foo",0,3].
    /// </summary>
    internal static class PageMessages
    {
        public static string Format(string command, object[] arguments)
        {
            return JsonConvert.SerializeObject(new object[] { command }.Concat(arguments));
        }
    }
}
