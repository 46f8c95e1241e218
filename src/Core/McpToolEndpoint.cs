/*
 * Serves the Inventor tools over a loopback HTTP listener on a free port, so an external agent
 * process can list and call them through JSON-RPC. The constructor starts listening and an accept
 * loop hands each request to Handle, which answers initialize, ping, tools/list and tools/call.
 * CallTool reports and records the call, asks the permission manager, dispatches the tool, logs it
 * and wraps the result as MCP content. The owning client drains the recorded calls with
 * TakeActivity before a run and again when it finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// A small MCP server (JSON-RPC over HTTP, the streamable-HTTP transport without streaming) on
    /// 127.0.0.1 through which a command-line agent reaches the Inventor tools. Every call is
    /// reported, authorized by the client's PermissionManager and run through ToolRegistry.Dispatch.
    /// Requests run on the synchronization context of the thread that created it (the chat pane's UI
    /// thread, where approval cards are built and Inventor is called), else on the thread pool.
    /// It lives as long as its client.
    /// </summary>
    public sealed class McpToolEndpoint : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly InventorTools _tools;
        private readonly PermissionManager _permissions;
        private readonly Settings _settings;
        private readonly Action<string, string> _onToolCall;
        /// <summary>
        /// Captured at construction; when the endpoint is built on a UI thread, every request
        /// handler is posted back to that thread.
        /// </summary>
        private readonly SynchronizationContext _context = SynchronizationContext.Current;

        /// <summary>Tool calls since the last <see cref="TakeActivity"/>, for the chat's activity entry.</summary>
        private readonly List<ActivityEntry> _activity = new List<ActivityEntry>();

        public string Url { get; }

        public McpToolEndpoint(InventorTools tools, PermissionManager permissions, Settings settings, Action<string, string> onToolCall)
        {
            _tools = tools;
            _permissions = permissions;
            _settings = settings;
            _onToolCall = onToolCall;
            // Binding a TcpListener to port 0 lets the OS pick a free loopback port; the probe is
            // stopped so HttpListener can register that port in its prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // HttpListener prefixes must end with a slash; the same string is the address the CLI
            // client puts in its MCP config.
            Url = $"http://127.0.0.1:{port}/mcp/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            _ = AcceptLoop();
        }

        /// <summary>
        /// Copies and empties the list in one locked step, so no call is returned twice or lost
        /// between copy and clear.
        /// </summary>
        public List<ActivityEntry> TakeActivity()
        {
            lock (_activity)
            {
                var taken = new List<ActivityEntry>(_activity);
                _activity.Clear();
                return taken;
            }
        }

        private async Task AcceptLoop()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener is stopped, which ends the loop quietly
                // on Dispose.
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                // Without a synchronization context each request runs on the thread pool and
                // requests can overlap; with one, handlers start on that thread and resume there
                // after each await, so tool calls and approval prompts happen on it.
                if (_context == null)
                    _ = Task.Run(() => Handle(ctx));
                else
                    _context.Post(_ => _ = Handle(ctx), null);
            }
        }

        private async Task Handle(HttpListenerContext ctx)
        {
            try
            {
                // A session-ending DELETE gets 200, GET and any other method 405, with no body
                // written.
                if (ctx.Request.HttpMethod != "POST")
                {
                    // No server-initiated stream is offered; the transport allows refusing it.
                    ctx.Response.StatusCode = ctx.Request.HttpMethod == "DELETE" ? 200 : 405;
                    return;
                }
                using var doc = JsonDocument.Parse(await new StreamReader(ctx.Request.InputStream).ReadToEndAsync());
                var root = doc.RootElement;
                if (!root.TryGetProperty("id", out var id))
                {
                    ctx.Response.StatusCode = 202;   // a notification gets no answer
                    return;
                }
                var method = root.GetProperty("method").GetString();
                var args = root.TryGetProperty("params", out var p) ? p : default;
                // The id is echoed back as it came, number or string, so the caller can match the
                // reply; initialize echoes the client's requested protocol version or falls back
                // to a fixed one, and unknown methods get the JSON-RPC method-not-found code.
                object reply = method switch
                {
                    "initialize" => new { jsonrpc = "2.0", id, result = new
                    {
                        protocolVersion = args.TryGetProperty("protocolVersion", out var v) ? v.GetString() : "2025-06-18",
                        capabilities = new { tools = new { listChanged = false } },
                        serverInfo = new { name = "inventor", version = "1.0" },
                    } },
                    "ping" => new { jsonrpc = "2.0", id, result = new { } },
                    "tools/list" => new { jsonrpc = "2.0", id, result = new
                    {
                        tools = ToolRegistry.Tools.ConvertAll(t => new { name = t.Name, description = t.Description, inputSchema = t.InputSchema }),
                    } },
                    "tools/call" => new { jsonrpc = "2.0", id, result = await CallTool(args.GetProperty("name").GetString(),
                        args.TryGetProperty("arguments", out var a) ? a.Clone() : JsonDocument.Parse("{}").RootElement.Clone()) },
                    _ => new { jsonrpc = "2.0", id, error = new { code = -32601, message = "Unbekannte Methode: " + method } },
                };
                var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(reply));
                ctx.Response.ContentType = "application/json";
                await ctx.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                // Any exception, such as unparsable JSON or a missing method, is logged and
                // answered with 500; the finally block closes every response so the client is not
                // left waiting.
                DebugLog.Log(LogCategory.ApiError, "MCP-Endpunkt", ex.ToString());
                ctx.Response.StatusCode = 500;
            }
            finally
            {
                ctx.Response.Close();
            }
        }

        private async Task<object> CallTool(string name, JsonElement input)
        {
            // The call is reported and recorded before authorization, so denied calls also show up
            // in the activity entry.
            _onToolCall?.Invoke(name, input.GetRawText());
            lock (_activity) _activity.Add(new ActivityEntry { Kind = "tool", Name = name, Input = input.GetRawText() });
            // On denial the tool does not run; the agent gets an error result carrying the denial
            // text and guidance instead.
            if (!await _permissions.AuthorizeAsync(name, input.GetRawText(), ToolRegistry.RiskOf(name)))
            {
                var denied = JsonSerializer.Serialize(new { error = AgentNudges.DeniedByUserResult, guidance = AgentNudges.DeniedByUserInstruction });
                return new { content = new[] { new { type = "text", text = denied } }, isError = true };
            }
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = await ToolRegistry.Dispatch(_tools, name, input);
            var payload = JsonSerializer.Serialize(result);
            // Failure is judged from the serialized result; a failed result is re-wrapped with
            // guidance for the agent and flagged isError.
            bool failed = AgentNudges.LooksLikeToolFailure(payload);
            BetaLog.LogToolCall(name, stopwatch.ElapsedMilliseconds, !failed, payload.Length);
            await ToolGapLog.TrackAsync(_settings, name, input);
            var content = new List<object>();
            if (failed)
                payload = JsonSerializer.Serialize(new { result, agent_guidance = AgentNudges.ToolFailedInstruction });
            // The beta log above recorded the full payload length, before this truncation.
            content.Add(new { type = "text", text = AgentNudges.TruncateToolResultIfNeeded(payload) });
            // capture_views pictures go along as image content.
            if (name == "capture_views" && !failed)
                foreach (var shot in JsonDocument.Parse(payload).RootElement.GetProperty("screenshots").EnumerateArray())
                    if (shot.TryGetProperty("screenshot_path", out var path) && File.Exists(path.GetString()))
                        content.Add(new { type = "image", data = Convert.ToBase64String(File.ReadAllBytes(path.GetString())), mimeType = "image/png" });
            return new { content, isError = failed };
        }

        public void Dispose()
        {
            // Errors from stopping or closing an already closed listener are swallowed, so a
            // second Dispose does not throw.
            try { _listener.Stop(); _listener.Close(); } catch { }
        }
    }
}
