/*
 * Runs the two CLI-backed chat clients from ChatClientFactory against ModelServiceStandIn: a tool
 * round, a resumed conversation, and a fresh start after ResetSession. The static constructor puts
 * the locally installed CLI binaries first on PATH and gives each CLI its own temporary config
 * folder. A custom SynchronizationContext pumps one queue on a dedicated thread to check that
 * approval and tool execution return to the thread that created the client. The last test follows
 * a run_dynamic_code capability gap into the gap log file and the upload endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using InventorKI.StandIns;
using Xunit;

namespace InventorKI.Tests
{
    /// <summary>
    /// The Claude Code and Codex CLIs (installed into .tools by .ci/run and the README) through the
    /// factory against the model-service stand-in.
    /// </summary>
    public class CliClientTests
    {
        /// <summary>
        /// Runs once, before the first test of this class. The environment changes affect the whole
        /// test process, and the relative path climbs five levels from the test output folder to
        /// reach the repository root.
        /// </summary>
        static CliClientTests()
        {
            var bin = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../.tools/node_modules/.bin"));
            // Putting the folder first makes these CLI binaries win over any installed elsewhere
            // on PATH.
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // The CLIs keep their sessions in these folders; tests give them private ones.
            Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", TestEnvironment.TempDir());
            Environment.SetEnvironmentVariable("CODEX_HOME", TestEnvironment.TempDir());
        }

        private static (IChatClient Client, Inventor.Application App) NewClient(string modelId, string baseUrl)
        {
            // The provider comes from ModelRegistry for the model id, so the factory picks the
            // client type from the id alone.
            var settings = new Settings { Model = modelId, Provider = ModelRegistry.FindById(modelId).Provider, BaseUrl = baseUrl };
            settings.CurrentApiKey = "test-key";
            var (app, tools) = TestEnvironment.NewPart(settings);
            return (ChatClientFactory.Create(settings, tools), app);
        }

        private static async Task<(List<ChatMessage> History, List<ReceivedRequest> Requests)> Send(IChatClient client, string text)
        {
            // The snapshot lets Send return only the requests this one message caused.
            int before = ModelServiceStandIn.Requests.Count;
            var history = new List<ChatMessage> { new ChatMessage { Role = "user", Text = text } };
            await client.SendAsync(history);
            return (history, ModelServiceStandIn.Requests.Skip(before).ToList());
        }

        [Fact]
        public async Task ClaudeCode_ToolRoundThenResumeThenReset()
        {
            var (client, app) = NewClient("claude-code", TestEnvironment.ServerUrl);
            var calls = new List<string>();
            client.OnToolCall += (name, _) => calls.Add(name);
            client.Permissions.AskUser = _ => Task.FromResult(PermissionDecision.AllowedOnce);
            // The as-cast yields null for a client that does not implement IDisposable, and a
            // using on null simply skips disposal.
            using var disposable = client as IDisposable;

            var (history, requests) = await Send(client, "tool set_iproperty {\"prop_set_name\":\"Design Tracking Properties\",\"prop_name\":\"Part Number\",\"value\":\"CC-1\"}");
            Assert.Equal(new[] { "set_iproperty" }, calls);
            Assert.Equal("CC-1", ((Inventor.PartDocument)app.ActiveDocument).PropertySets["Design Tracking Properties"]["Part Number"].Value);
            Assert.Equal(new[] { "user", "activity", "assistant" }, history.Select(m => m.Role));
            // The reply names the tool with the mcp__inventor__ prefix under which the CLI sees
            // it.
            Assert.Equal("Ergebnis von mcp__inventor__set_iproperty: true", history.Last().Text);
            Assert.True(client.Usage.RequestCount > 0);

            // The next message resumes the CLI conversation; after ResetSession it starts anew.
            (_, requests) = await Send(client, "Zweite Nachricht");
            // The resumed conversation still sends the earlier turn, so "CC-1" appears in the
            // latest request.
            Assert.Contains("CC-1", requests.Last().Body);
            ((ClaudeCodeClient)client).ResetSession();
            (history, requests) = await Send(client, "Dritte Nachricht");
            // After ResetSession the earlier turn is gone from the request, and the reply only
            // echoes the new message.
            Assert.DoesNotContain("CC-1", requests.Last().Body);
            Assert.Equal("Du hast geschrieben: Dritte Nachricht", history.Last().Text);
        }
    
        [Fact]
        public async Task Codex_ToolRoundThenResumeThenReset()
        {
            // This client gets the server address with /v1 appended.
            var (client, app) = NewClient("codex", TestEnvironment.ServerUrl + "/v1");
            var calls = new List<string>();
            client.OnToolCall += (name, _) => calls.Add(name);
            client.Permissions.AskUser = _ => Task.FromResult(PermissionDecision.AllowedOnce);
            using var disposable = client as IDisposable;

            var (history, requests) = await Send(client, "tool set_iproperty {\"prop_set_name\":\"Design Tracking Properties\",\"prop_name\":\"Part Number\",\"value\":\"CX-1\"}");
            Assert.Equal(new[] { "set_iproperty" }, calls);
            Assert.Equal("CX-1", ((Inventor.PartDocument)app.ActiveDocument).PropertySets["Design Tracking Properties"]["Part Number"].Value);
            Assert.Equal(new[] { "user", "activity", "assistant" }, history.Select(m => m.Role));
            // This CLI runs the tool through an exec script, so the result is reported under
            // "exec" and the tool's output "true" appears inside it.
            Assert.StartsWith("Ergebnis von exec: Script completed", history.Last().Text);
            Assert.Contains("true", history.Last().Text);
            // The first request carries the add-in's system prompt.
            Assert.Contains("Du bist ein KI-Assistent", requests[0].Body);

            (_, requests) = await Send(client, "Zweite Nachricht");
            Assert.Contains("CX-1", requests.Last().Body);
            ((CodexCliClient)client).ResetSession();
            (history, requests) = await Send(client, "Dritte Nachricht");
            Assert.DoesNotContain("CX-1", requests.Last().Body);
            Assert.Equal("Du hast geschrieben: Dritte Nachricht", history.Last().Text);
            // Usage counts exactly three requests across the three messages sent to this client.
            Assert.True(client.Usage.RequestCount == 3 && client.Usage.InputTokens > 0);
            // SummarizeAsync uses the same client, and the summary reply contains the input text.
            Assert.Contains("Nutzer: A", await client.SummarizeAsync("Nutzer: A\n\nKI: B", "Fasse zusammen."));
        }

        /// <summary>Runs body on a new thread whose synchronization context pumps one queue, as a UI thread does.</summary>
        private sealed class SingleThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks posted to the context and the state passed with each one, consumed in
            /// order by the thread in Run.
            /// </summary>
            private readonly BlockingCollection<(SendOrPostCallback Callback, object State)> _queue = new();

            // A post that arrives after the thread has finished is dropped: nothing runs on a thread that has ended.
            public override void Post(SendOrPostCallback d, object state)
            {
                // Add throws once CompleteAdding has run, and the filter swallows only that case.
                try { _queue.Add((d, state)); }
                catch (InvalidOperationException) when (_queue.IsAddingCompleted) { }
            }

            /// <summary>
            /// Runs body on a new thread, blocks the caller until it finishes, and rethrows the
            /// first inner exception of the body's task there.
            /// </summary>
            public static void Run(Func<Task> body)
            {
                Exception failure = null;
                var thread = new Thread(() =>
                {
                    var context = new SingleThreadContext();
                    SetSynchronizationContext(context);
                    // body runs synchronously up to its first await. Every continuation after that
                    // is posted to this context and runs in the loop below.
                    var task = body();
                    // Completion is signalled on the default scheduler, not through the queue: a
                    // completion callback queued behind the pump would never run once the pump
                    // waits for it.
                    task.ContinueWith(_ => context._queue.CompleteAdding(), TaskScheduler.Default);
                    // The loop ends when adding is complete and the queue is empty, which happens
                    // only after the body's task has finished.
                    foreach (var (callback, state) in context._queue.GetConsumingEnumerable())
                        callback(state);
                    // The failure is captured here and thrown only after Join, on the calling
                    // thread.
                    failure = task.Exception?.InnerException;
                });
                thread.Start();
                thread.Join();
                if (failure != null) throw failure;
            }
        }

        [Fact]
        public void ClaudeCode_ApprovalAndToolRunOnTheThreadThatCreatedTheClient()
        {
            // Thread ids recorded inside the pumped thread and compared after Run returns.
            int uiThread = 0, askThread = 0;
            List<ChatMessage> history = null;
            SingleThreadContext.Run(async () =>
            {
                uiThread = Environment.CurrentManagedThreadId;
                var (client, _) = NewClient("claude-code", TestEnvironment.ServerUrl);
                client.Permissions.AskUser = _ => { askThread = Environment.CurrentManagedThreadId; return Task.FromResult(PermissionDecision.AllowedOnce); };
                using var disposable = client as IDisposable;
                (history, _) = await Send(client, "tool run_dynamic_code {\"code\":\"return Environment.CurrentManagedThreadId;\",\"capability_gap\":\"Thread pruefen\"}");
            });
            // The approval callback ran on the thread that created the client.
            Assert.Equal(uiThread, askThread);
            // The dynamic code returns its own thread id, so a result equal to uiThread shows the
            // tool also ran on that thread.
            Assert.Equal($"Ergebnis von mcp__inventor__run_dynamic_code: \"{uiThread}\"", history.Last().Text);
        }

        [Fact]
        public async Task Codex_ToolGapOfRunDynamicCodeIsLoggedAndUploaded()
        {
            // Agent mode lets run_dynamic_code run without a prompt, and TelemetryUrl sends
            // uploads to the server's /upload path.
            var settings = new Settings { Model = "codex", Provider = ModelRegistry.FindById("codex").Provider, BaseUrl = TestEnvironment.ServerUrl + "/v1", TelemetryUrl = TestEnvironment.ServerUrl + "/upload", AgentModeEnabled = true };
            var (_, tools) = TestEnvironment.NewPart(settings);
            using var client = (IDisposable)ChatClientFactory.Create(settings, tools);
            await Send((IChatClient)client, "tool run_dynamic_code {\"code\":\"return 1;\",\"capability_gap\":\"Gewinde zaehlen\"}");

            // The gap log line ends with a tab, the capability_gap text and a newline.
            Assert.EndsWith("\tGewinde zaehlen\n", File.ReadAllText(ToolGapLog.FilePath));
            // The latest upload of kind "tool_gap" carries the same text.
            Assert.Equal("Gewinde zaehlen", OutsideServicesTests.UploadsOf("tool_gap").Last().GetProperty("text").GetString());
        }
    }
}
