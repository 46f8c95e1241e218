// Stand-in for the outside servers (see Program.cs). One ASP.NET host on 127.0.0.1 serves:
//   POST /v1/messages                                    Anthropic Messages API (JSON or SSE)
//   POST /v1/chat/completions, /openai/deployments/{d}/chat/completions   OpenAI Chat Completions
//   POST /v1/responses                                   OpenAI Responses API (SSE), as Codex uses it
//   GET  /res/v1/web/search                              web search over a few local pages
//   POST/GET /upload                                     keeps uploads and lists them
//   GET  /version.txt                                    the published add-in version
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace InventorKI.StandIns
{
    /// <summary>A request as the stand-in saw it, for checks on paths and headers.</summary>
    public record ReceivedRequest(string Path, Dictionary<string, string> Headers, string Body);

    public static class ModelServiceStandIn
    {
        public static readonly ConcurrentQueue<ReceivedRequest> Requests = new();
        public static readonly ConcurrentQueue<JsonObject> Uploads = new();
        public static string PublishedVersion { get; set; } = "1.0.0";
        /// <summary>Called with each model request before it is answered.</summary>
        public static Action<ReceivedRequest>? OnModelRequest { get; set; }

        private static readonly (string Title, string Url, string Text)[] Pages =
        {
            ("Bohrungen in Inventor erstellen", "http://127.0.0.1/help/bohrung", "Eine Bohrung wird auf einem Skizzenpunkt platziert: Bohrung, Durchmesser, Tiefe oder durch alle."),
            ("Blechteile abwickeln", "http://127.0.0.1/help/abwicklung", "Die Abwicklung eines Blechteils entsteht mit dem Befehl Abwicklung erstellen in der Blech-Umgebung."),
            ("Zeichnungsansichten und Schnitte", "http://127.0.0.1/help/ansichten", "Erstansicht, projizierte Ansicht, Schnittansicht und Detailansicht auf einem Zeichnungsblatt."),
            ("Normteile: Zylinderschraube DIN 912", "http://127.0.0.1/kaufteile/din912", "Zylinderschraube mit Innensechskant, Kaufteil aus dem Inhaltscenter, Gewinde M3 bis M36."),
        };

        public static string BaseAddress(int port) => $"http://127.0.0.1:{port}";

        public static WebApplication Start(int port)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(BaseAddress(port));
            builder.Logging.ClearProviders();
            var app = builder.Build();

            app.MapPost("/v1/messages", async ctx => await Anthropic(ctx, await Record(ctx)));
            app.MapPost("/v1/chat/completions", async ctx => await ChatCompletions(ctx, await Record(ctx)));
            // No api-version query or api-key header is checked on this deployment path, though
            // Azure OpenAI requires both.
            app.MapPost("/openai/deployments/{deployment}/chat/completions", async ctx => await ChatCompletions(ctx, await Record(ctx)));
            app.MapPost("/v1/responses", async ctx => await Responses(ctx, await Record(ctx)));
            app.MapGet("/res/v1/web/search", WebSearch);
            app.MapPost("/upload", async ctx =>
            {
                Uploads.Enqueue(JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())!.AsObject());
                await ctx.Response.WriteAsJsonAsync(new { ok = true });
            });
            app.MapGet("/upload", () => Results.Json(Uploads.ToArray()));
            app.MapGet("/version.txt", () => PublishedVersion);
            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }

        /// <summary>
        /// No API key header is checked. A body that is not JSON makes Parse throw, instead of
        /// getting the real services' 400 error reply.
        /// </summary>
        private static async Task<JsonObject> Record(HttpContext ctx)
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            var request = new ReceivedRequest(ctx.Request.Path, ctx.Request.Headers.ToDictionary(h => h.Key.ToLowerInvariant(), h => h.Value.ToString()), body);
            Requests.Enqueue(request);
            OnModelRequest?.Invoke(request);
            return JsonNode.Parse(body)!.AsObject();
        }

        // ----- the reply rules, shared by every API shape -----

        /// <summary>What the model answers: tool calls, or text.</summary>
        private record Reply(List<(string Name, string Arguments)> Calls, string Text);

        /// <summary>
        /// Tool results are quoted back; a user line "tool NAME {json}" calls a listed tool (NAME as
        /// listed or as the part after a "__" prefix); a request without tools gets a summary of its
        /// text; otherwise the user's text is restated.
        /// </summary>
        private static Reply Compute(List<string> toolNames, List<(string Name, string Content)> results, string userText, int images)
        {
            // Answers come from these fixed rules rather than from a model, so the same request
            // always gets the same reply text.
            if (results.Count > 0)
                return new Reply(new(), string.Join("\n", results.Select(r => $"Ergebnis von {r.Name}: {r.Content}")));
            var calls = new List<(string, string)>();
            foreach (var line in userText.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("tool ")))
            {
                var parts = line.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                var name = parts.Length > 1 ? toolNames.FirstOrDefault(t => t == parts[1] || t.EndsWith("__" + parts[1])) : null;
                if (name != null) calls.Add((name, parts.Length > 2 ? parts[2] : "{}"));
            }
            if (calls.Count > 0) return new Reply(calls, "");
            if (toolNames.Count == 0)
            {
                var compact = string.Join(" ", userText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
                return new Reply(calls, "Zusammenfassung: " + (compact.Length > 400 ? compact[..400] + " ..." : compact));
            }
            return new Reply(calls, "Du hast geschrieben: " + userText.Trim() + (images > 0 ? $" [{images} Bild(er) erhalten]" : ""));
        }

        /// <summary>
        /// A rough estimate of a quarter of the characters, unlike the real services, which count
        /// tokens with the model's tokenizer.
        /// </summary>
        private static int Tokens(string text) => Math.Max(1, text.Length / 4);

        private static string Text(JsonNode? content, Func<JsonNode, string?> partText)
        {
            if (content is JsonValue v) return v.GetValue<string>();
            if (content is not JsonArray parts) return "";
            return string.Join("\n", parts.Select(p => p == null ? null : partText(p)).Where(t => t != null));
        }

        private static int Images(JsonNode? content, params string[] types)
            => content is JsonArray parts ? parts.Count(p => types.Contains((string?)p?["type"])) : 0;

        private static async Task Sse(HttpContext ctx, IEnumerable<(string Event, object Data)> events)
        {
            ctx.Response.ContentType = "text/event-stream";
            foreach (var (name, data) in events)
            {
                await ctx.Response.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data)}\n\n");
                await ctx.Response.Body.FlushAsync();
            }
        }

        // ----- Anthropic Messages -----

        private static async Task Anthropic(HttpContext ctx, JsonObject req)
        {
            var tools = (req["tools"] as JsonArray ?? new JsonArray()).Select(t => (string?)t?["name"]).Where(n => n != null && n != "web_search").Select(n => n!).ToList();
            var messages = req["messages"]!.AsArray();
            // The newest user turn; the API also allows system turns after it.
            var last = messages.Last(m => (string?)m!["role"] == "user")!;
            var content = last["content"];
            var results = new List<(string, string)>();
            if (content is JsonArray blocks)
            {
                var names = messages.SelectMany(m => m!["content"] as JsonArray ?? new JsonArray())
                    .Where(b => (string?)b?["type"] == "tool_use").ToDictionary(b => (string)b!["id"]!, b => (string)b!["name"]!);
                foreach (var b in blocks.Where(b => (string?)b?["type"] == "tool_result"))
                {
                    var useId = (string)b!["tool_use_id"]!;
                    results.Add((names.GetValueOrDefault(useId, useId), Text(b["content"], p => (string?)p["type"] == "text" ? (string?)p["text"] : $"[{p["type"]}]")));
                }
            }
            var userText = Text(content, p => (string?)p["type"] == "text" ? (string?)p["text"] : null);
            var reply = Compute(tools, results, userText, Images(content, "image"));
            int inTokens = Tokens(req.ToJsonString()), outTokens = Tokens(reply.Text + string.Concat(reply.Calls.Select(c => c.Arguments)));
            var blocksOut = new List<object>();
            if (reply.Text.Length > 0) blocksOut.Add(new { type = "text", text = reply.Text });
            int n = 0;
            var calls = reply.Calls.Select(c => (Id: $"toolu_{Guid.NewGuid():N}"[..20] + n++, c.Name, c.Arguments)).ToList();
            blocksOut.AddRange(calls.Select(c => (object)new { type = "tool_use", id = c.Id, name = c.Name, input = JsonNode.Parse(c.Arguments) }));
            var stop = calls.Count > 0 ? "tool_use" : "end_turn";
            var id = "msg_" + Guid.NewGuid().ToString("N")[..16];
            // Any model name is echoed back unchecked, where the real API rejects unknown models.
            if ((bool?)req["stream"] != true)
            {
                await ctx.Response.WriteAsJsonAsync(new { id, type = "message", role = "assistant", model = (string?)req["model"], content = blocksOut, stop_reason = stop, stop_sequence = (string?)null, usage = new { input_tokens = inTokens, output_tokens = outTokens } });
                return;
            }
            var events = new List<(string, object)>
            {
                ("message_start", new { type = "message_start", message = new { id, type = "message", role = "assistant", model = (string?)req["model"], content = Array.Empty<object>(), stop_reason = (string?)null, stop_sequence = (string?)null, usage = new { input_tokens = inTokens, output_tokens = 1 } } }),
            };
            int index = 0;
            if (reply.Text.Length > 0)
            {
                events.Add(("content_block_start", new { type = "content_block_start", index, content_block = new { type = "text", text = "" } }));
                events.Add(("content_block_delta", new { type = "content_block_delta", index, delta = new { type = "text_delta", text = reply.Text } }));
                events.Add(("content_block_stop", new { type = "content_block_stop", index = index++ }));
            }
            foreach (var c in calls)
            {
                events.Add(("content_block_start", new { type = "content_block_start", index, content_block = new { type = "tool_use", id = c.Id, name = c.Name, input = new { } } }));
                events.Add(("content_block_delta", new { type = "content_block_delta", index, delta = new { type = "input_json_delta", partial_json = c.Arguments } }));
                events.Add(("content_block_stop", new { type = "content_block_stop", index = index++ }));
            }
            events.Add(("message_delta", new { type = "message_delta", delta = new { stop_reason = stop, stop_sequence = (string?)null }, usage = new { output_tokens = outTokens } }));
            events.Add(("message_stop", new { type = "message_stop" }));
            await Sse(ctx, events);
        }

        // ----- OpenAI Chat Completions (and Azure's deployment path) -----

        private static async Task ChatCompletions(HttpContext ctx, JsonObject req)
        {
            var tools = (req["tools"] as JsonArray ?? new JsonArray()).Select(t => (string?)t?["function"]?["name"]).Where(n => n != null).Select(n => n!).ToList();
            var messages = req["messages"]!.AsArray();
            var names = messages.SelectMany(m => m!["tool_calls"] as JsonArray ?? new JsonArray())
                .ToDictionary(c => (string)c!["id"]!, c => (string)c!["function"]!["name"]!);
            // Tool results are the tool messages after the last assistant turn (pictures may follow them).
            var results = messages.Skip(messages.Select((m, i) => (m, i)).LastOrDefault(x => (string?)x.m!["role"] == "assistant").i)
                .Where(m => (string?)m!["role"] == "tool")
                .Select(m => (names.GetValueOrDefault((string)m!["tool_call_id"]!, "?"), Text(m["content"], p => (string?)p["text"]))).ToList();
            var lastUser = messages.LastOrDefault(m => (string?)m!["role"] == "user");
            var content = lastUser?["content"];
            var reply = Compute(tools, results, Text(content, p => (string?)p["type"] == "text" ? (string?)p["text"] : null), Images(content, "image_url"));
            var toolCalls = reply.Calls.Select((c, i) => new { id = $"call_{i}_{Guid.NewGuid():N}"[..24], type = "function", function = new { name = c.Name, arguments = c.Arguments } }).ToList();
            int inTokens = Tokens(req.ToJsonString()), outTokens = Tokens(reply.Text + string.Concat(reply.Calls.Select(c => c.Arguments)));
            // This is always a single JSON reply. The stream flag is ignored, whereas the real
            // Chat Completions API answers with server-sent events when stream is true.
            await ctx.Response.WriteAsJsonAsync(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N")[..16],
                @object = "chat.completion",
                created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
                model = (string?)req["model"] ?? (string?)ctx.Request.RouteValues["deployment"],
                choices = new[]
                {
                    new
                    {
                        index = 0,
                        message = new { role = "assistant", content = toolCalls.Count > 0 ? null : reply.Text, tool_calls = toolCalls.Count > 0 ? toolCalls : null },
                        finish_reason = toolCalls.Count > 0 ? "tool_calls" : "stop",
                    },
                },
                usage = new { prompt_tokens = inTokens, completion_tokens = outTokens, total_tokens = inTokens + outTokens },
            });
        }

        // ----- OpenAI Responses (SSE), as the Codex CLI uses it -----

        /// <summary>
        /// Function tools from the request: top-level ones and those in additional_tools
        /// namespaces (a namespace other than "functions" prefixes its tools' names with "NS__").
        /// </summary>
        private static List<string> ResponsesTools(JsonObject req, JsonArray input)
        {
            var names = new List<string>();
            void Walk(JsonArray? tools, string prefix)
            {
                foreach (var t in tools ?? new JsonArray())
                {
                    var type = (string?)t?["type"];
                    if (type == "namespace") Walk(t!["tools"] as JsonArray, (string?)t["name"] == "functions" ? "" : (string)t["name"]! + "__");
                    else if (type is "function" or "custom") names.Add(prefix + (string)t!["name"]!);
                }
            }
            Walk(req["tools"] as JsonArray, "");
            foreach (var item in input.Where(i => (string?)i?["type"] == "additional_tools"))
                Walk(item!["tools"] as JsonArray, "");
            return names;
        }

        /// <summary>
        /// This always answers with server-sent events, even when the request does not set stream,
        /// where the real Responses API returns one JSON object.
        /// </summary>
        private static async Task Responses(HttpContext ctx, JsonObject req)
        {
            var input = req["input"] as JsonArray ?? new JsonArray();
            var tools = ResponsesTools(req, input);
            var calls = input.Where(i => (string?)i?["type"] is "function_call" or "custom_tool_call").ToDictionary(i => (string)i!["call_id"]!, i => (string)i!["name"]!);
            // Results are the call outputs after the newest assistant message.
            int lastAssistant = input.Select((item, i) => (item, i)).LastOrDefault(x => (string?)x.item?["role"] == "assistant").i;
            var results = input.Skip(lastAssistant).Where(i => (string?)i?["type"] is "function_call_output" or "custom_tool_call_output")
                .Select(i => (calls.GetValueOrDefault((string)i!["call_id"]!, "?"), i["output"] is JsonValue v ? (string)v! : Text(i["output"], p => (string?)p["text"]))).ToList();
            var lastUser = input.LastOrDefault(i => (string?)i?["role"] == "user");
            var content = lastUser?["content"];
            var userText = Text(content, p => (string?)p["text"]);

            // Codex may defer an MCP server's tools behind its `exec` code tool ("Deferred tool
            // namespaces: - NS"); a call of such a tool goes through exec as tools.NS__NAME(args).
            var deferred = input.SelectMany(i => i?["content"] as JsonArray ?? new JsonArray()).Select(p => (string?)p?["text"] ?? "")
                .Where(t => t.Contains("Deferred tool namespaces:"))
                .SelectMany(t => t.Split('\n').SkipWhile(l => !l.Contains("Deferred tool namespaces:")).Skip(1).TakeWhile(l => l.StartsWith("- ")).Select(l => l[2..].Trim()))
                .ToList();
            var viaExec = new HashSet<string>();
            if (tools.Contains("exec"))
                foreach (var ns in deferred)
                    foreach (var line in userText.Split('\n').Select(l => l.Trim().Split(' ')).Where(w => w.Length > 1 && w[0] == "tool"))
                        if (viaExec.Add($"{ns}__{line[1]}")) tools.Add($"{ns}__{line[1]}");

            var reply = Compute(tools, results, userText, Images(content, "input_image"));
            var id = "resp_" + Guid.NewGuid().ToString("N")[..16];
            var items = new List<object>();
            if (reply.Text.Length > 0)
                items.Add(new { type = "message", id = "msg_" + id[5..], role = "assistant", status = "completed", content = new[] { new { type = "output_text", text = reply.Text, annotations = Array.Empty<object>() } } });
            items.AddRange(reply.Calls.Select((c, i) => viaExec.Contains(c.Name)
                ? (object)new { type = "custom_tool_call", id = $"ctc_{i}_{id[5..]}", call_id = $"call_{i}_{id[5..]}", name = "exec", input = $"text(JSON.stringify(await tools.{c.Name}({c.Arguments})));", status = "completed" }
                : new { type = "function_call", id = $"fc_{i}_{id[5..]}", call_id = $"call_{i}_{id[5..]}", name = c.Name, arguments = c.Arguments, status = "completed" }));
            int inTokens = Tokens(req.ToJsonString()), outTokens = Tokens(reply.Text + string.Concat(reply.Calls.Select(c => c.Arguments)));
            var response = new { id, @object = "response", created_at = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), status = "completed", model = (string?)req["model"], output = items,
                usage = new { input_tokens = inTokens, input_tokens_details = new { cached_tokens = 0 }, output_tokens = outTokens, output_tokens_details = new { reasoning_tokens = 0 }, total_tokens = inTokens + outTokens } };
            var events = new List<(string, object)> { ("response.created", new { type = "response.created", response = new { id, @object = "response", status = "in_progress", output = Array.Empty<object>() } }) };
            for (int i = 0; i < items.Count; i++)
            {
                events.Add(("response.output_item.added", new { type = "response.output_item.added", output_index = i, item = items[i] }));
                if (i == 0 && reply.Text.Length > 0)
                    events.Add(("response.output_text.delta", new { type = "response.output_text.delta", item_id = "msg_" + id[5..], output_index = 0, content_index = 0, delta = reply.Text }));
                events.Add(("response.output_item.done", new { type = "response.output_item.done", output_index = i, item = items[i] }));
            }
            events.Add(("response.completed", new { type = "response.completed", response }));
            await Sse(ctx, events);
        }

        // ----- web search -----

        private static IResult WebSearch(HttpContext ctx)
        {
            // Any non-empty token is accepted here, while the real search service checks the
            // subscription key and rejects unknown ones.
            if (string.IsNullOrWhiteSpace(ctx.Request.Headers["X-Subscription-Token"]))
                return Results.Unauthorized();
            var words = ((string?)ctx.Request.Query["q"] ?? "").ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            int count = int.TryParse(ctx.Request.Query["count"], out var c) ? c : 5;
            var hits = Pages
                .Select(p => (Page: p, Score: words.Count(w => (p.Title + " " + p.Text).ToLowerInvariant().Contains(w))))
                .Where(h => h.Score > 0)
                .OrderByDescending(h => h.Score)
                .Take(count)
                .Select(h => new { title = h.Page.Title, url = h.Page.Url, description = h.Page.Text });
            return Results.Json(new { web = new { results = hits } });
        }
    }
}
