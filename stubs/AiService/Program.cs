// Stand-in for the AI service (the Messages API) that the auto DM's AI brain, FairyRace.FefAiDm, posts to.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiService
{
    /// <summary>
    /// Listens on 127.0.0.1:port (the first argument) and answers every POST from the request itself:
    /// a request without an x-api-key header gets 401; a request whose last message carries tool results
    /// ends the turn with those results as its short text; one whose last message holds a player's line
    /// asks for a narrate tool call retelling it; any other ends the turn with no text. Usage counts the
    /// request and the answer at four characters a token.
    /// </summary>
    public static class Program
    {
        private static int s_count;

        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: AiService <port>");
                return 2;
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Console.WriteLine("AI service stand-in listening on http://127.0.0.1:" + port + "/v1/messages");
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Answer(ctx);
                }
                catch (Exception e)
                {
                    Console.WriteLine("error: " + e.Message);
                    // A failure here drops the connection with no status, while the real API
                    // answers with a JSON error body.
                    ctx.Response.Abort();
                }
            }
        }

        private static void Answer(HttpListenerContext ctx)
        {
            string body;
            using (StreamReader r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            if (ctx.Request.HttpMethod != "POST")
            {
                Send(ctx, 405, Error("invalid_request_error", "only POST is answered"));
                return;
            }
            // Any non-empty key passes here, while the real API also answers 401 to a key it does
            // not know.
            if (string.IsNullOrEmpty(ctx.Request.Headers["x-api-key"]))
            {
                Send(ctx, 401, Error("authentication_error", "x-api-key header is required"));
                return;
            }
            JsonObject root = null;
            try
            {
                root = JsonNode.Parse(body) as JsonObject;
            }
            catch (JsonException)
            {
            }
            JsonArray messages = root?["messages"] as JsonArray;
            JsonObject last = messages != null && messages.Count > 0 ? messages[messages.Count - 1] as JsonObject : null;
            // An assistant message at the end gets 400 here, though the real API takes it as the
            // start of its reply.
            if (last == null || (string) last["role"] != "user")
            {
                Send(ctx, 400, Error("invalid_request_error", "the last message must be the user's"));
                return;
            }
            // Only the last message is read, and model, max_tokens, system and tools go unchecked,
            // while the real API refuses a request without model or max_tokens.
            List<JsonObject> blocks = Blocks(last["content"]);
            List<string> results = blocks.Where(b => (string) b["type"] == "tool_result").Select(b => ResultText(b["content"])).ToList();
            string text = string.Join("\n", blocks.Where(b => (string) b["type"] == "text").Select(b => (string) b["text"]));
            Match said = Regex.Matches(text, "^(.+) says: \"(.*)\"\\s*$", RegexOptions.Multiline).LastOrDefault();

            JsonArray content = new JsonArray();
            string stop = "end_turn";
            if (results.Count > 0)
            {
                content.Add(new JsonObject { ["type"] = "text", ["text"] = string.Join(" ", results) });
            }
            else if (said != null)
            {
                stop = "tool_use";
                content.Add(new JsonObject
                {
                    ["type"] = "tool_use",
                    ["id"] = "toolu_" + (++s_count).ToString("D6"),
                    ["name"] = "narrate",
                    ["input"] = new JsonObject { ["text"] = said.Groups[1].Value.Trim() + ": " + said.Groups[2].Value },
                });
            }
            string answer = content.ToJsonString();
            JsonObject reply = new JsonObject
            {
                ["id"] = "msg_" + (++s_count).ToString("D6"),
                ["type"] = "message",
                ["role"] = "assistant",
                ["model"] = (string) root["model"],
                ["content"] = content,
                ["stop_reason"] = stop,
                ["stop_sequence"] = null,
                ["usage"] = new JsonObject { ["input_tokens"] = (body.Length + 3) / 4, ["output_tokens"] = (answer.Length + 3) / 4 },
            };
            Send(ctx, 200, reply);
        }

        /// <summary>A message's content: a plain string counts as one text block.</summary>
        private static List<JsonObject> Blocks(JsonNode content)
        {
            if (content is JsonArray a) return a.OfType<JsonObject>().ToList();
            return new List<JsonObject> { new JsonObject { ["type"] = "text", ["text"] = content?.ToString() ?? "" } };
        }

        private static string ResultText(JsonNode content)
        {
            if (content is JsonArray a) return string.Join(" ", Blocks(a).Select(b => (string) b["text"]));
            return content?.ToString() ?? "";
        }

        private static JsonObject Error(string type, string message)
        {
            return new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };
        }

        private static void Send(HttpListenerContext ctx, int code, JsonObject json)
        {
            byte[] data = Encoding.UTF8.GetBytes(json.ToJsonString());
            ctx.Response.StatusCode = code;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = data.Length;
            ctx.Response.OutputStream.Write(data, 0, data.Length);
            ctx.Response.Close();
            Console.WriteLine(ctx.Request.HttpMethod + " " + ctx.Request.Url.AbsolutePath + " -> " + code
                + (json["stop_reason"] != null ? " " + json["stop_reason"] : ""));
        }
    }
}
