/*
 * Sends one chat request to the assistant service and turns every outcome into an AiSendResult, so
 * callers check Success instead of catching exceptions. Send builds a JSON body that uses the tier
 * as the model and holds a system message and a user message. It posts the body as UTF-8, then
 * walks choices[0].message.content in the reply. A blank answer, a network failure and any other
 * error each map to their own user-facing message in ErrorMessage, and Content stays null in those
 * cases.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace ExamClock.SharedAI
{
    /// <summary>
    /// Send sets Content only on success and ErrorMessage only on failure.
    /// </summary>
    public sealed class AiSendResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// 向小L帮帮服务发送一次对话请求（chat completions 格式），失败时返回中文提示而不抛出异常。
    /// </summary>
    public static class AiAssistantClient
    {
        /// <summary>
        /// Read once, when the class is first used, so later changes to the EXAMCLOCK_AI_URL
        /// environment variable are not seen; without the variable the built-in address is used.
        /// </summary>
        private static readonly string AI_SERVICE_URL = Environment.GetEnvironmentVariable("EXAMCLOCK_AI_URL") ?? "https://ai.example/examclock/chat";

        /// <summary>
        /// tier is sent unchanged as the model name, and null prompts are sent as empty strings.
        /// </summary>
        public static AiSendResult Send(string tier, string systemPrompt, string userText)
        {
            var serializer = new JavaScriptSerializer();
            string request = serializer.Serialize(new Dictionary<string, object>
            {
                { "model", tier },
                { "messages", new[]
                    {
                        new Dictionary<string, string> { { "role", "system" }, { "content", systemPrompt ?? string.Empty } },
                        new Dictionary<string, string> { { "role", "user" }, { "content", userText ?? string.Empty } }
                    }
                }
            });

            try
            {
                string response;
                using (var client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json; charset=utf-8";
                    response = client.UploadString(AI_SERVICE_URL, request);
                }

                var root = serializer.DeserializeObject(response) as Dictionary<string, object>;
                // Each step is null-checked, so a reply without choices, with an empty choices
                // array, or without message or content falls through to the blank-answer result
                // instead of throwing.
                var choices = root != null && root.ContainsKey("choices") ? root["choices"] as object[] : null;
                var choice = choices != null && choices.Length > 0 ? choices[0] as Dictionary<string, object> : null;
                var message = choice != null && choice.ContainsKey("message") ? choice["message"] as Dictionary<string, object> : null;
                string content = message != null && message.ContainsKey("content") ? Convert.ToString(message["content"]) : null;
                if (string.IsNullOrWhiteSpace(content))
                {
                    return new AiSendResult { Success = false, ErrorMessage = "小L帮帮没有给出回答，请稍后再试。" };
                }

                return new AiSendResult { Success = true, Content = content };
            }
            catch (WebException)
            {
                // WebClient raises WebException both for connection failures and for HTTP error
                // statuses.
                return new AiSendResult { Success = false, ErrorMessage = "小L帮帮暂时无法连接，请检查网络后再试。" };
            }
            catch (Exception)
            {
                // Reached for anything else, such as a response body that is not valid JSON.
                return new AiSendResult { Success = false, ErrorMessage = "小L帮帮的回答无法识别，请稍后再试。" };
            }
        }
    }
}
