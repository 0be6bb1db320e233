// OpenAiStub: a plain stand-in for the OpenAI chat completions API, not a language model.
// `OpenAiStub PORT` listens on http://127.0.0.1:PORT/ until stopped. A POST to /v1/chat/completions
// is answered with the last message's instruction (the part before its first blank line) in square
// brackets on the first line, then the rest of that message (the document) unchanged.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace OpenAiStub
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
            listener.Start();
            Console.WriteLine($"OpenAiStub listening on http://127.0.0.1:{args[0]}/");
            while (true)
            {
                var context = listener.GetContext();
                var response = context.Response;
                if (context.Request.HttpMethod != "POST" || context.Request.Url.AbsolutePath != "/v1/chat/completions")
                {
                    response.StatusCode = 404;
                    response.Close();
                    continue;
                }
                try
                {
                    string body;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        body = reader.ReadToEnd();
                    var bytes = Encoding.UTF8.GetBytes(Answer(body));
                    response.ContentType = "application/json";
                    response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                catch (Exception)
                {
                    // A body that is not a chat completions request.
                    response.StatusCode = 400;
                }
                response.Close();
            }
        }

        private static string Answer(string body)
        {
            using var doc = JsonDocument.Parse(body);
            var messages = doc.RootElement.GetProperty("messages");
            var content = messages[messages.GetArrayLength() - 1].GetProperty("content").GetString() ?? "";
            int blank = content.IndexOf("\n\n");
            var instruction = blank < 0 ? content : content.Substring(0, blank);
            var document = blank < 0 ? "" : content.Substring(blank + 2);
            var reply = new { choices = new[] { new { message = new { role = "assistant", content = $"[{instruction}]\n{document}" } } } };
            return JsonSerializer.Serialize(reply);
        }
    }
}
