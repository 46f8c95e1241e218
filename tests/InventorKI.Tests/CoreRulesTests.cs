/*
 * Tests the add-in's core rules without a model: permission decisions by risk and grant scope, the
 * evidence rule for finish_task, tool filtering by document scope and search ranking, settings and
 * chat-session storage, guide lookup, tool result truncation, the one-time cleanup of a binary
 * load-rules file, and the slash-command list. Most tests call core classes directly. The plan and
 * guide tests go through the tool layer with TestEnvironment.Call on a fresh part. The file-based
 * tests read and write under the test AppData and settings folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using Xunit;

namespace InventorKI.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public async Task Permissions_FollowRiskAgentModeAndEachGrantScope()
        {
            // No AskUser is set yet, so any decision that needs a prompt is refused.
            var pm = new PermissionManager();
            var decisions = new List<PermissionDecision>();
            // One decision event fires per AuthorizeAsync call, including calls that pass without
            // a prompt. The twelve calls below give the final count of 12.
            pm.OnDecision += (_, _, d) => decisions.Add(d);

            // Read and internal tools pass; a modify tool without AskUser is refused.
            Assert.True(await pm.AuthorizeAsync("inspect_model", "{}", ToolRisk.ReadOnly));
            Assert.True(await pm.AuthorizeAsync("set_task_plan", "{}", ToolRisk.Internal));
            Assert.False(await pm.AuthorizeAsync("set_iproperty", "{}", ToolRisk.Modify));

            // The answers are used in order, one per prompt: once, denied, for this request, for
            // the session.
            var answers = new Queue<PermissionDecision>(new[] { PermissionDecision.AllowedOnce, PermissionDecision.Denied, PermissionDecision.AllowedForRequest, PermissionDecision.AllowedForSession });
            int asked = 0;
            pm.AskUser = _ => { asked++; return Task.FromResult(answers.Dequeue()); };
            Assert.True(await pm.AuthorizeAsync("set_iproperty", "{}", ToolRisk.Modify));   // once
            // An AllowedOnce grant is not kept, so the same tool prompts again and this time gets
            // Denied.
            Assert.False(await pm.AuthorizeAsync("set_iproperty", "{}", ToolRisk.Modify));  // asked again: denied
            Assert.True(await pm.AuthorizeAsync("set_parameter", "{}", ToolRisk.Modify));   // for this request
            // The request-scoped grant covers the repeat without a prompt, so only three prompts
            // have happened so far.
            Assert.True(await pm.AuthorizeAsync("set_parameter", "{}", ToolRisk.Modify));
            Assert.Equal(3, asked);
            pm.BeginRequest();
            // BeginRequest drops request grants, so this prompts again and receives the session
            // grant.
            Assert.True(await pm.AuthorizeAsync("set_parameter", "{}", ToolRisk.Modify));   // next request asks: for the session
            pm.BeginRequest();
            // The session grant survives the next BeginRequest, and the prompt count stays at 4.
            Assert.True(await pm.AuthorizeAsync("set_parameter", "{}", ToolRisk.Modify));
            Assert.Equal(4, asked);
            // ResetSession drops the session grant, and with AskUser cleared the modify tool is
            // refused.
            pm.ResetSession();
            pm.AskUser = null;
            Assert.False(await pm.AuthorizeAsync("set_parameter", "{}", ToolRisk.Modify));

            pm.ConfirmReadToolsToo = true;
            // With ConfirmReadToolsToo set, read tools also need a prompt, and with no AskUser
            // they are refused.
            Assert.False(await pm.AuthorizeAsync("inspect_model", "{}", ToolRisk.ReadOnly));
            pm.AgentModeEnabled = true;
            // Agent mode lets even a Delete-risk tool pass without any prompt.
            Assert.True(await pm.AuthorizeAsync("delete_feature", "{}", ToolRisk.Delete));
            Assert.Equal(12, decisions.Count);
        }

        [Fact]
        public async Task TaskPlan_FinishTaskIsRefusedUntilEveryStepHasEvidence()
        {
            var (_, tools) = TestEnvironment.NewPart();
            Assert.StartsWith("Kein aktiver Plan", await TestEnvironment.Call(tools, "finish_task"));
            await TestEnvironment.Call(tools, "set_task_plan", "{\"steps\":[{\"description\":\"Skizze\",\"success_criterion\":\"Sketch1 da\"},{\"description\":\"Extrusion\",\"success_criterion\":\"Volumen > 0\"}]}");
            Assert.Equal(2, tools.Plan.Steps.Count);

            // An unknown step id (7) and blank evidence are both rejected as errors.
            Assert.StartsWith("[Fehler]", await TestEnvironment.Call(tools, "mark_step_done", "{\"step_id\":7,\"evidence\":\"x\"}"));
            Assert.StartsWith("[Fehler]", await TestEnvironment.Call(tools, "mark_step_done", "{\"step_id\":1,\"evidence\":\" \"}"));
            await TestEnvironment.Call(tools, "mark_step_done", "{\"step_id\":1,\"evidence\":\"Sketch1 vorhanden\"}");
            // finish_task is refused while any step lacks evidence, and the refusal lists the open
            // step.
            var refused = await TestEnvironment.Call(tools, "finish_task");
            Assert.StartsWith("ABGELEHNT", refused);
            Assert.Contains("Schritt 2: Extrusion", refused);

            await TestEnvironment.Call(tools, "mark_step_done", "{\"step_id\":2,\"evidence\":\"Volumen 2.5 cm3\"}");
            // Once every step has evidence, finish_task succeeds and the plan stops being active.
            Assert.StartsWith("Aufgabe vollstaendig", await TestEnvironment.Call(tools, "finish_task"));
            Assert.False(tools.Plan.Active);
        }

        [Fact]
        public void ToolScope_KeepsOwnTypeAndUnlockedToolsAndSearchRanksByName()
        {
            // The Part scope includes part tools and general ones such as open_document and
            // create_drawing, but not create_base_view.
            var part = ToolRegistry.FilterByScope(DocScope.Part).Select(t => t.Name).ToList();
            Assert.Contains("create_fillet", part);
            Assert.Contains("open_document", part);
            Assert.DoesNotContain("create_base_view", part);
            Assert.Contains("create_drawing", part);

            // Scope flags combine, so Part | Drawing adds the drawing tools but still leaves out
            // list_bom.
            var both = ToolRegistry.FilterByScope(DocScope.Part | DocScope.Drawing).Select(t => t.Name).ToList();
            Assert.Contains("create_base_view", both);
            Assert.DoesNotContain("list_bom", both);

            int before = ToolRegistry.Tools.Count;
            // With DocScope.Any every tool is already in, so unlocking list_bom adds nothing.
            var unlocked = ToolRegistry.FilterByScope(DocScope.Any, new HashSet<string> { "list_bom" });
            var partUnlocked = ToolRegistry.FilterByScope(DocScope.Part, new HashSet<string> { "list_bom", "create_fillet", "no_such_tool" });
            Assert.Equal(before, unlocked.Count);
            // Filtering does not change the registry itself.
            Assert.Equal(before, ToolRegistry.Tools.Count);
            // Only list_bom adds an entry: create_fillet is already in the Part scope and
            // no_such_tool matches nothing. The unlocked tool comes last.
            Assert.Equal(part.Count + 1, partUnlocked.Count);
            Assert.Equal("list_bom", partUnlocked.Last().Name);

            var ranked = ToolRegistry.SearchTools("fillet kante");
            // The ranked items are read through JSON serialization, so only their serialized
            // "name" property is relied on.
            Assert.Equal("create_fillet", JsonDocument.Parse(JsonSerializer.Serialize(ranked[0])).RootElement.GetProperty("name").GetString());
            // A query that matches nothing returns every tool rather than an empty list.
            Assert.Equal(ToolRegistry.Tools.Count, ToolRegistry.SearchTools("xyzzy").Count);
        }

        [Fact]
        public void Settings_RoundTripKeepsKeysPerProvider()
        {
            var s = new Settings { Provider = "Anthropic" };
            s.CurrentApiKey = "sk-ant";
            s.Provider = "OpenAI";
            // Keys are stored per provider, so switching provider shows that provider's key, which
            // is empty here.
            Assert.Equal("", s.CurrentApiKey);
            s.CurrentApiKey = "sk-oai";
            s.AutoContinueBudget = -1;
            s.ChatCompressionLevel = ChatCompressionLevel.Aggressive;
            s.Save();

            var loaded = Settings.Load();
            Assert.Equal("sk-oai", loaded.CurrentApiKey);
            loaded.Provider = "Anthropic";
            Assert.Equal("sk-ant", loaded.CurrentApiKey);
            Assert.Equal(-1, loaded.AutoContinueBudget);
            Assert.Equal(ChatCompressionLevel.Aggressive, loaded.ChatCompressionLevel);
            // The file must not contain a property named CurrentApiKey, so the keys are stored
            // only in the per-provider form.
            Assert.DoesNotContain("CurrentApiKey", File.ReadAllText(Path.Combine(Settings.FolderPath, "settings.json")));
        }

        [Fact]
        public void ChatSessions_SaveListLoadRenameDelete()
        {
            var older = new ChatSessionRecord { Id = ChatSessionStore.NewSessionId(), Name = "alt", LastUsedUtc = DateTime.UtcNow.AddHours(-1),
                Messages = new List<ChatMessage> { new ChatMessage { Role = "user", Text = "Hallo", ImagePaths = new List<string> { "/tmp/a.png" } } } };
            var newer = new ChatSessionRecord { Id = ChatSessionStore.NewSessionId(), Name = "neu", LastUsedUtc = DateTime.UtcNow };
            ChatSessionStore.Save(older);
            ChatSessionStore.Save(newer);
            // An unparsable file in the chats folder must not break LoadMostRecent or ListAll
            // below.
            File.WriteAllText(Path.Combine(TestEnvironment.AppData, "InventorKI", "chats", "kaputt.json"), "{ nicht json");

            // The most recent session is chosen by LastUsedUtc, which is one hour later for "neu".
            Assert.Equal(newer.Id, ChatSessionStore.LoadMostRecent().Id);
            var loaded = ChatSessionStore.Load(older.Id);
            Assert.Equal("Hallo", loaded.Messages[0].Text);
            Assert.Equal("/tmp/a.png", loaded.Messages[0].ImagePaths[0]);

            loaded.Name = "umbenannt";
            // Saving under the same Id replaces the stored record, which is how renaming works.
            ChatSessionStore.Save(loaded);
            Assert.Contains(ChatSessionStore.ListAll(), r => r.Name == "umbenannt");

            ChatSessionStore.Delete(older.Id);
            // Load returns null for an Id whose file was deleted.
            Assert.Null(ChatSessionStore.Load(older.Id));
            Assert.DoesNotContain(ChatSessionStore.ListAll(), r => r.Id == older.Id);
        }

        [Fact]
        public async Task Guides_SearchAndGetThroughTheTools()
        {
            var (_, tools) = TestEnvironment.NewPart();
            // The lowercase query matches the guide titled "iLogic-Grundlagen", and the results
            // come back as a JSON array.
            var found = await TestEnvironment.Call(tools, "search_guides", "{\"query\":\"ilogic\"}");
            Assert.StartsWith("[{\"title\":\"iLogic-Grundlagen\"", found);
            // The title lookup ignores case.
            Assert.Contains("Sub Main()", await TestEnvironment.Call(tools, "get_guide", "{\"title\":\"ilogic-grundlagen\"}"));
            Assert.StartsWith("Kein Leitfaden", await TestEnvironment.Call(tools, "get_guide", "{\"title\":\"gibt es nicht\"}"));
        }

        [Fact]
        public void ToolResultTruncation_WrapsOnlyResultsPastTheCap()
        {
            var small = new string('a', AgentNudges.MaxToolResultChars);
            // A result of exactly MaxToolResultChars is returned as the same instance, unwrapped.
            Assert.Same(small, AgentNudges.TruncateToolResultIfNeeded(small));
            // One character over the cap yields a JSON object holding the original length (cap +
            // 1) and the text cut back to the cap.
            var big = AgentNudges.TruncateToolResultIfNeeded(small + "b");
            var root = JsonDocument.Parse(big).RootElement;
            Assert.Equal(AgentNudges.MaxToolResultChars + 1, root.GetProperty("urspruenglichZeichen").GetInt32());
            Assert.Equal(small, root.GetProperty("text").GetString());
        }

        [Fact]
        public void LoadRulesCleanup_RemovesOnlyTheStaleEntryOnce()
        {
            var dir = Path.Combine(TestEnvironment.AppData, "Autodesk", "Inventor 2026", "Addins");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "AddInLoadRules");
            // Builds one record: two opening marker bytes, then the key's character count as a
            // 4-byte integer, four zero bytes and the UTF-16 key, then the value in the same form,
            // then four zero bytes and two closing marker bytes.
            byte[] Segment(string key, string value)
            {
                var ms = new MemoryStream();
                ms.Write(new byte[] { 0x7B, 0x7A });
                ms.Write(BitConverter.GetBytes(key.Length)); ms.Write(new byte[4]); ms.Write(Encoding.Unicode.GetBytes(key));
                ms.Write(BitConverter.GetBytes(value.Length)); ms.Write(new byte[4]); ms.Write(Encoding.Unicode.GetBytes(value));
                ms.Write(new byte[4]);
                ms.Write(new byte[] { 0x7D, 0x7C });
                return ms.ToArray();
            }
            var header = new byte[] { 0x7F, 0x7E, 0x01, 0x00, 0x00, 0x00 };
            var keep = Segment("Id", "{11111111-2222-3333-4444-555555555555}");
            // The file holds the header, a record to be removed and a record to be kept, in that
            // order.
            File.WriteAllBytes(file, header.Concat(Segment("Id", "{66666666-7777-8888-9999-000000000000}")).Concat(keep).ToArray());

            var settings = new Settings();
            AddInLoadRulesCleanup.RunOnce(settings);
            // Only the first record is gone, and the header and the kept record are unchanged byte
            // for byte.
            Assert.Equal(header.Concat(keep).ToArray(), File.ReadAllBytes(file));
            // A backup of the original file is written next to it before the change.
            Assert.True(File.Exists(file + ".bak_obnolor_migration"));
            // The done flag is saved to the settings file, so Settings.Load sees it.
            Assert.True(Settings.Load().AddInLoadRulesCleanupDone);

            // A file in an unknown layout is left as it is, and a second run does nothing at all.
            File.WriteAllBytes(file, new byte[] { 1, 2, 3, 4, 5, 6, 7 });
            // The flag is cleared so the cleanup runs again, this time against an unknown layout.
            settings.AddInLoadRulesCleanupDone = false;
            AddInLoadRulesCleanup.RunOnce(settings);
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6, 7 }, File.ReadAllBytes(file));
        }
    
        [Fact]
        public void SlashCommands_CoverThePanesCommandsAndFilterByPrefix()
        {
            // Assert.Equal compares sequences, so this also fixes the order of the Local commands.
            var local = new[] { "model", "agent", "limit", "neu", "verlauf", "leseanfragen", "betadaten", "diagnose", "einstellungen", "version", "plan", "werkzeuge", "tokens", "name", "testnewervers" };
            Assert.Equal(local, SlashCommands.All.Where(c => c.Kind == SlashCommandKind.Local).Select(c => c.Name));
            Assert.Equal(new[] { "help", "search" }, SlashCommands.All.Where(c => c.Kind == SlashCommandKind.AiHint).Select(c => c.Name));
            // The prefix match ignores case: "T" finds "tokens" and "testnewervers" in list order.
            Assert.Equal(new[] { "tokens", "testnewervers" }, SlashCommands.Filter("T").Select(c => c.Name));
            // An empty prefix returns every command.
            Assert.Equal(SlashCommands.All.Count, SlashCommands.Filter("").Count);
            Assert.Empty(SlashCommands.Filter("xyz"));
        }
    }
}
