/*
 * Drives ClaudeApiClient's chat loop end to end against ModelServiceStandIn, with a fresh part
 * document from TestEnvironment for each test. Each test sends one user message, and lines of the
 * form "tool name {json}" in it make the server answer with those tool calls. The test then checks
 * the history, the permission prompts, the document and the raw request bodies the server
 * recorded. ModelServiceStandIn.Requests is static and grows across tests, so counts are taken
 * against a snapshot made before sending. The last test calls ChatCompactor directly and passes
 * the client as its summarizer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using InventorKI.StandIns;
using Xunit;

namespace InventorKI.Tests
{
    /// <summary>The chat job through ClaudeApiClient against the model-service stand-in.</summary>
    public class ChatTests
    {
        /// <summary>
        /// Points the settings at the test server, sets the given auto-continue budget and turns
        /// tool-gap tracking off. The cast throws if ChatClientFactory returns anything other than
        /// a ClaudeApiClient for these settings, and every test here depends on it.
        /// </summary>
        private static (ClaudeApiClient Client, InventorTools Tools, Inventor.Application App) NewClient(int budget = 5)
        {
            var settings = new Settings { BaseUrl = TestEnvironment.ServerUrl, AutoContinueBudget = budget, TrackToolGaps = false };
            settings.CurrentApiKey = "test-key";
            var (app, tools) = TestEnvironment.NewPart(settings);
            return ((ClaudeApiClient)ChatClientFactory.Create(settings, tools), tools, app);
        }

        /// <summary>
        /// SendAsync appends to the list it is given, so the returned history holds the user
        /// message followed by whatever the client added during the exchange.
        /// </summary>
        private static async Task<List<ChatMessage>> Send(IChatClient client, string text, List<string> images = null)
        {
            var history = new List<ChatMessage> { new ChatMessage { Role = "user", Text = text, ImagePaths = images } };
            await client.SendAsync(history);
            return history;
        }

        /// <summary>
        /// Skip(count) keeps only the requests recorded after a snapshot of Requests.Count.
        /// </summary>
        private static List<ReceivedRequest> RequestsSince(int count) => ModelServiceStandIn.Requests.Skip(count).ToList();

        [Fact]
        public async Task ToolRound_RunsReadToolAndAskedModifyToolThenReplies()
        {
            var (client, tools, app) = NewClient();
            var asked = new List<PermissionRequest>();
            // Every prompt is recorded and allowed once, so the single entry asserted below shows
            // that the read tool ran without a prompt and only set_iproperty asked.
            client.Permissions.AskUser = req => { asked.Add(req); return Task.FromResult(PermissionDecision.AllowedOnce); };
            var calls = new List<string>();
            var replies = new List<string>();
            client.OnToolCall += (name, _) => calls.Add(name);
            client.OnAssistantText += replies.Add;

            // Both tool lines arrive as calls in the same model round, in the order they are
            // written.
            var history = await Send(client, "tool get_document_type {}\ntool set_iproperty {\"prop_set_name\":\"Design Tracking Properties\",\"prop_name\":\"Part Number\",\"value\":\"W-100\"}");

            Assert.Equal(new[] { "get_document_type", "set_iproperty" }, calls);
            Assert.Equal("set_iproperty", Assert.Single(asked).ToolName);
            Assert.Equal("W-100", ((Inventor.PartDocument)app.ActiveDocument).PropertySets["Design Tracking Properties"]["Part Number"].Value);
            // The tool round leaves one "activity" entry between the user message and the final
            // reply, and the reply quotes the read tool's result.
            Assert.Equal(new[] { "user", "activity", "assistant" }, history.Select(m => m.Role));
            Assert.Contains("Ergebnis von get_document_type: \"Part\"", history[2].Text);
            Assert.Equal(history[2].Text, Assert.Single(replies));
            // Two requests: the first returns the tool calls, the second carries their results and
            // gets the reply.
            Assert.Equal(2, client.Usage.RequestCount);
            Assert.True(client.Usage.InputTokens > 0 && client.Usage.OutputTokens > 0);
        }

        [Fact]
        public async Task DeniedTool_ReachesTheModelAsDenialAndDoesNotRun()
        {
            var (client, _, app) = NewClient();
            client.Permissions.AskUser = _ => Task.FromResult(PermissionDecision.Denied);
            var history = await Send(client, "tool set_iproperty {\"prop_set_name\":\"Design Tracking Properties\",\"prop_name\":\"Part Number\",\"value\":\"X\"}");
            // The refusal goes back to the model as the tool result, and the reply echoes it.
            Assert.Contains("Vom Nutzer nicht freigegeben", history.Last().Text);
            // The property is still the empty string, which shows the denied tool never touched
            // the document.
            Assert.Equal("", ((Inventor.PartDocument)app.ActiveDocument).PropertySets["Design Tracking Properties"]["Part Number"].Value);
        }

        /// <summary>
        /// A budget of 0 allows no continuation round, and a budget of 2 allows exactly two while
        /// the plan stays open.
        /// </summary>
        [Theory]
        [InlineData(0, 0)]
        [InlineData(2, 2)]
        public async Task OpenPlan_ContinuesWithinTheBudget(int budget, int continuations)
        {
            var (client, _, _) = NewClient(budget);
            int before = ModelServiceStandIn.Requests.Count;
            await Send(client, "tool set_task_plan {\"steps\":[{\"description\":\"A\",\"success_criterion\":\"a\"}]}");
            // One round for the tool, one for the reply, then one per continuation.
            var requests = RequestsSince(before);
            Assert.Equal(2 + continuations, requests.Count);
            // Request bodies are JSON, so the newline in the open-steps reminder appears as an
            // escaped \n. Only continuation requests carry that reminder.
            Assert.Equal(continuations, requests.Count(r => r.Body.Contains("noch nicht abgeschlossen. Es sind noch Schritte offen:\\n- Schritt 1: A")));
        }

        [Fact]
        public async Task OpenPlan_UnlimitedBudgetContinuesUntilThePlanIsDone()
        {
            // A budget of -1 sets no limit, so the loop stops only when the plan closes.
            var (client, tools, _) = NewClient(-1);
            int before = ModelServiceStandIn.Requests.Count;
            ModelServiceStandIn.OnModelRequest = _ =>
            {
                // The hook runs for each model request. Once six requests have been recorded it
                // marks step 1 done, the plan closes, and no seventh request follows.
                if (ModelServiceStandIn.Requests.Count - before == 6 && tools.Plan.Active) tools.Plan.MarkDone(1, "erledigt im Test");
            };
            try
            {
                await Send(client, "tool set_task_plan {\"steps\":[{\"description\":\"A\",\"success_criterion\":\"a\"}]}");
            }
            finally
            {
                // OnModelRequest is static, so it is cleared even on failure to keep it from
                // firing in later tests.
                ModelServiceStandIn.OnModelRequest = null;
            }
            Assert.Equal(6, ModelServiceStandIn.Requests.Count - before);
        }

        [Fact]
        public async Task CompletionClaimWithoutTool_IsNudgedOnce()
        {
            var (client, _, _) = NewClient();
            int before = ModelServiceStandIn.Requests.Count;
            // A message that claims work is done without any tool call draws exactly one nudge
            // round.
            var history = await Send(client, "Die Bohrung ist erledigt.");
            var requests = RequestsSince(before);
            Assert.Equal(2, requests.Count);
            Assert.Contains("KEIN einziges Tool aufgerufen", requests[1].Body);
            Assert.Equal("assistant", history.Last().Role);

            // A plain question without a claim is answered in one round.
            before = ModelServiceStandIn.Requests.Count;
            await Send(client, "Welche Werkzeuge gibt es?");
            Assert.Single(RequestsSince(before));
        }

        [Fact]
        public async Task FailedTool_IsWrappedWithGuidanceForTheModel()
        {
            var (client, _, _) = NewClient();
            // With agent mode on, the modify tool runs without a prompt, and its failure reaches
            // the model wrapped with guidance.
            client.Permissions.AgentModeEnabled = true;
            int before = ModelServiceStandIn.Requests.Count;
            // "AB" is not a plane the tool accepts, so create_sketch fails and the error text ends
            // up in the final reply.
            var history = await Send(client, "tool create_sketch {\"plane\":\"AB\"}");
            var second = RequestsSince(before)[1].Body;
            Assert.Contains("agent_guidance", second);
            Assert.Contains("[Fehler] Unbekannte Ebene", history.Last().Text);
        }

        [Fact]
        public async Task SearchTools_UnlocksFoundToolsForTheNextRound()
        {
            var (client, _, _) = NewClient();
            int before = ModelServiceStandIn.Requests.Count;
            await Send(client, "tool search_tools {\"query\":\"list_bom\"}");
            var requests = RequestsSince(before);
            // list_bom is missing from the first tool list for a part and appears in the second,
            // after search_tools found it.
            Assert.DoesNotContain("\"name\":\"list_bom\"", requests[0].Body);
            Assert.Contains("\"name\":\"list_bom\"", requests[1].Body);
        }

        [Fact]
        public async Task Images_GoOutAsImageBlocks_AndCaptureViewsSendsPictures()
        {
            var (client, _, app) = NewClient();
            var picture = Path.Combine(TestEnvironment.TempDir(), "skizze.png");
            // Writes a small 4 by 4 picture into a temporary folder so there is a real file to
            // attach.
            app.ActiveView.SaveAsBitmap(picture, 4, 4);
            var history = await Send(client, "Baue das nach.", new List<string> { picture });
            // The server's reply counts the image blocks it received, so this shows the attached
            // path went out as one image.
            Assert.Contains("[1 Bild(er) erhalten]", history.Last().Text);

            int before = ModelServiceStandIn.Requests.Count;
            // One valid view and one unknown view are requested. Only the valid one produces a
            // picture and a caption.
            history = await Send(client, "tool capture_views {\"views\":[\"front\",\"unbekannt\"]}");
            // The second request carries the captured PNG as an image block.
            Assert.Contains("\"media_type\":\"image/png\"", RequestsSince(before)[1].Body);
            Assert.Contains("Ansicht 'front':", history.Last().Text);
            Assert.DoesNotContain("unbekannt'", history.Last().Text);
        }

        [Fact]
        public async Task Compaction_ReplacesOldMessagesWithTheSummaryPair()
        {
            var (client, _, _) = NewClient();
            var history = new List<ChatMessage>();
            for (int i = 0; i < 10; i++)
            {
                // About 4000 characters per message makes the history of 20 messages far exceed
                // the kept-tail budget.
                history.Add(new ChatMessage { Role = "user", Text = $"Frage {i}: " + new string('x', 4000) });
                history.Add(new ChatMessage { Role = "assistant", Text = $"Antwort {i}: " + new string('y', 4000) });
            }
            var compacted = await ChatCompactor.CompactIfNeeded(history, ChatCompressionLevel.Standard, client);

            // The kept tail reaches the 5000-token budget after 5 messages; the cut is made even.
            Assert.Equal(14, compacted);
            Assert.Equal(8, history.Count);
            Assert.StartsWith("[Automatisch komprimierter bisheriger Gespraechsverlauf - fasst 14", history[0].Text);
            Assert.Contains("Zusammenfassung: Nutzer: Frage 0:", history[0].Text);
            Assert.Equal("assistant", history[1].Role);
            Assert.StartsWith("Frage 7", history[2].Text);
            // Two messages stay under the budget, so nothing is compacted and the result is null.
            Assert.Null(await ChatCompactor.CompactIfNeeded(history.GetRange(2, 2), ChatCompressionLevel.Standard, client));
        }
    }
}
