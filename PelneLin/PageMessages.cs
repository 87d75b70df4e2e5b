using System.Reflection;
using System.Runtime.ExceptionServices;
using ESSInterfaces;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelneLin
{
    /// <summary>
    /// The text of the messages between the search page and the back end: a JSON array whose first
    /// element names the command and the rest are its arguments, e.g. ["setQuery","foo",0,3].
    /// </summary>
    internal static class PageMessages
    {
        private static readonly MethodInfo[] commands = typeof(ISearchController).GetMethods()
            .Concat(typeof(ISearchQueries).GetMethods())
            .Concat(typeof(IResultsList).GetMethods())
            .ToArray();

        public static string Format(string command, object[] arguments)
        {
            return JsonConvert.SerializeObject(new object[] { command }.Concat(arguments));
        }

        /// <summary>
        /// Runs the search-page command the message names on the controller, passing on
        /// documentPathname and previewOnSelect to a method that takes them. False for an unknown or
        /// malformed message.
        /// </summary>
        public static bool Handle(SearchController controller, string message, string documentPathname, bool previewOnSelect)
        {
            JArray parts;
            try
            {
                parts = JArray.Parse(message);
            }
            catch (JsonException)
            {
                return false;
            }
            if (parts.Count == 0 || parts[0].Type != JTokenType.String)
            {
                return false;
            }
            foreach (MethodInfo method in commands.Where(m => m.Name == (string)parts[0]!))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Count(p => p.Name != "documentPathname" && p.Name != "previewOnSelect") != parts.Count - 1)
                {
                    continue;
                }
                object?[] arguments = new object?[parameters.Length];
                int next = 1;
                try
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        arguments[i] = parameters[i].Name switch
                        {
                            "documentPathname" => documentPathname,
                            "previewOnSelect" => previewOnSelect,
                            _ => parts[next++].ToObject(parameters[i].ParameterType),
                        };
                    }
                }
                catch (Exception e) when (e is JsonException || e is ArgumentException || e is FormatException || e is InvalidCastException)
                {
                    return false;
                }
                try
                {
                    method.Invoke(controller, arguments);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return true;
            }
            return false;
        }
    }
}
