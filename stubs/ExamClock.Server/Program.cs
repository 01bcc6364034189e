// Stand-in for the servers that ExamClock talks to: the update server (the policy-group list group.json and the
// update log 更新日志.txt) and the assistant service of 小L帮帮. It is not this repository's program.
// Usage: ExamClock.Server.exe [port]  (default 8790), listening on 127.0.0.1 only.
//   GET  /examclock/<name>  the file <name> from the data folder beside this exe;
//   POST /examclock/ai/chat a chat-completions request, answered plainly from its own text: when the system prompt
//        asks for JSON, the answer is {"reply": …, "commands": []}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ExamClock.ServerStandIn
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8790;
            string dataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/examclock/");
            try
            {
                listener.Start();
            }
            catch (HttpListenerException)
            {
                Console.WriteLine("port " + port + " is in use; the stand-in there keeps serving.");
                return;
            }

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try
                {
                    Answer(context, dataDir);
                }
                catch (Exception error)
                {
                    Console.WriteLine(error.Message);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private static void Answer(HttpListenerContext context, string dataDir)
        {
            var serializer = new JavaScriptSerializer();
            byte[] body;
            if (context.Request.HttpMethod == "POST")
            {
                string requestText;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    requestText = reader.ReadToEnd();
                }

                var messages = ((object[])((Dictionary<string, object>)serializer.DeserializeObject(requestText))["messages"]).Cast<Dictionary<string, object>>().ToList();
                string system = Convert.ToString(messages.First(item => Equals(item["role"], "system"))["content"]);
                string user = Convert.ToString(messages.Last(item => Equals(item["role"], "user"))["content"]);
                string reply = "（本地替身）收到你的话：" + user;
                string content = system.Contains("JSON")
                    ? serializer.Serialize(new Dictionary<string, object> { { "reply", reply }, { "commands", new object[0] } })
                    : reply;
                body = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object>
                {
                    { "choices", new[] { new Dictionary<string, object> { { "message", new Dictionary<string, object> { { "role", "assistant" }, { "content", content } } } } } }
                }));
                context.Response.ContentType = "application/json; charset=utf-8";
            }
            else
            {
                string path = Path.Combine(dataDir, Path.GetFileName(Uri.UnescapeDataString(context.Request.Url.AbsolutePath)));
                if (!File.Exists(path))
                {
                    context.Response.StatusCode = 404;
                    return;
                }
                body = File.ReadAllBytes(path);
                context.Response.ContentType = path.EndsWith(".json", StringComparison.Ordinal) ? "application/json; charset=utf-8" : "text/plain; charset=utf-8";
            }

            context.Response.OutputStream.Write(body, 0, body.Length);
        }
    }
}
