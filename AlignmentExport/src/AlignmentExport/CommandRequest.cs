/*
 * Turns a JSON command text into a request carrying an action, an object type, an object name and
 * a style name. The Is* flags compare Action exactly and case-sensitively, and RequestHandler
 * dispatches on them.
 */
using Newtonsoft.Json.Linq;

namespace JalraRel.C3D.Automation.Pipes
{
    public class CommandRequest
    {
        public string Action { get; private set; }

        public string ObjectType { get; private set; }

        public string ObjectName { get; private set; }

        public string StyleName { get; private set; }

        public bool IsListObjects => Action == "list_objects";
        public bool IsListStyles => Action == "list_styles";
        public bool IsSetStyle => Action == "set_style";
        public bool IsPing => Action == "ping";

        public static CommandRequest Parse(string a)
        {
            // JObject.Parse throws on malformed JSON or on a non-object root; an absent key
            // becomes null through the ?. operator.
            var b = JObject.Parse(a);
            return new CommandRequest
            {
                Action = b["action"]?.Value<string>(),
                ObjectType = b["objectType"]?.Value<string>(),
                ObjectName = b["objectName"]?.Value<string>(),
                StyleName = b["styleName"]?.Value<string>()
            };
        }
    }
}
