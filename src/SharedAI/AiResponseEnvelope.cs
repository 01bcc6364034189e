/*
 * Turns the assistant's text into either a structured reply with commands or plain text. Parse
 * cuts out the span from the first '{' to the last '}', so prose or fences around the JSON are
 * ignored. It accepts that span only if it is an object holding reply or commands. Anything else,
 * including JSON that fails to parse, gives an unstructured envelope whose Reply is the whole
 * trimmed text and whose Commands list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace ExamClock.SharedAI
{
    /// <summary>
    /// When built by Parse, a missing or null field comes out as an empty string, never null.
    /// </summary>
    public sealed class AiCommand
    {
        public string Name { get; set; }
        public string Target { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// 小L帮帮的回答：结构化提示词要求的 {"reply":…,"commands":[{"name","target","value"}]}，或普通文字。
    /// </summary>
    public sealed class AiResponseEnvelope
    {
        public bool Structured { get; set; }
        public string Reply { get; set; }
        public List<AiCommand> Commands { get; set; }
        /// <summary>
        /// The first entry of Commands, or null when there are none or the text was not structured.
        /// </summary>
        public AiCommand Command { get; set; }

        public static AiResponseEnvelope Parse(string content)
        {
            string text = (content ?? string.Empty).Trim();
            int start = text.IndexOf('{');
            int end = text.LastIndexOf('}');
            // Needs a '{' before a '}'; for "ok } {" end comes before start, so the text goes
            // straight to the plain result.
            if (start >= 0 && end > start)
            {
                try
                {
                    var root = new JavaScriptSerializer().DeserializeObject(text.Substring(start, end - start + 1)) as Dictionary<string, object>;
                    if (root != null && (root.ContainsKey("reply") || root.ContainsKey("commands")))
                    {
                        // Entries of commands that are not JSON objects, such as bare strings, are
                        // dropped, and a commands value that is not an array counts as no
                        // commands.
                        var items = root.ContainsKey("commands") ? root["commands"] as object[] : null;
                        var commands = (items ?? new object[0]).OfType<Dictionary<string, object>>().Select(item => new AiCommand
                        {
                            Name = ReadText(item, "name"),
                            Target = ReadText(item, "target"),
                            Value = ReadText(item, "value")
                        }).ToList();
                        return new AiResponseEnvelope
                        {
                            Structured = true,
                            Reply = ReadText(root, "reply"),
                            Commands = commands,
                            Command = commands.FirstOrDefault()
                        };
                    }
                }
                catch (ArgumentException)
                {
                }
                catch (InvalidOperationException)
                {
                }
            }

            // Malformed JSON raises one of the two exceptions caught above and also lands here,
            // with the trimmed text as Reply.
            return new AiResponseEnvelope { Structured = false, Reply = text, Commands = new List<AiCommand>() };
        }

        private static string ReadText(Dictionary<string, object> node, string key)
        {
            object value;
            // Values that are not strings are converted, e.g. a numeric 3 becomes "3".
            return node.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : string.Empty;
        }
    }
}
