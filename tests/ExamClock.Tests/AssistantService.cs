using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace ExamClock.Tests
{
    /// <summary>
    /// The assistant service for the tests, on 127.0.0.1: answers "答：" and the user's text, in the JSON form
    /// (inside a code fence) when the system prompt asks for JSON.
    /// </summary>
    internal static class AssistantService
    {
        public static readonly string Url;
        private static int requests;

        static AssistantService()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/chat/";
            var listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(() =>
            {
                var serializer = new JavaScriptSerializer();
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Interlocked.Increment(ref requests);
                    var request = (Dictionary<string, object>)serializer.DeserializeObject(new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd());
                    var messages = ((object[])request["messages"]).Cast<Dictionary<string, object>>().ToList();
                    string reply = "答：" + messages[1]["content"];
                    string content = ((string)messages[0]["content"]).Contains("JSON")
                        ? "```json\n" + serializer.Serialize(new Dictionary<string, object> { { "reply", reply }, { "commands", new object[0] } }) + "\n```"
                        : reply;
                    byte[] body = Encoding.UTF8.GetBytes(serializer.Serialize(new Dictionary<string, object>
                    {
                        { "choices", new[] { new Dictionary<string, object> { { "message", new Dictionary<string, object> { { "content", content } } } } } }
                    }));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static int Requests
        {
            get { return Volatile.Read(ref requests); }
        }
    }
}
