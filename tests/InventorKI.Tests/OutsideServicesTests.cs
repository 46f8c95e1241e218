/*
 * Exercises the add-in's calls to outside HTTP endpoints: web search, telemetry uploads of
 * feedback, beta diagnostics and tool gaps, the update check and the diagnostics export.
 * Configured points every endpoint URL at the ModelServiceStandIn server, and UploadsOf reads back
 * what reached that server's shared upload list, filtered by kind. Each service is checked both
 * with and without the setting it needs. Calls against Unreachable are expected to end in false,
 * null or no upload rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using InventorKI.StandIns;
using Xunit;

namespace InventorKI.Tests
{
    /// <summary>Web search, uploads, tool gaps, update check and the diagnostics export against the stand-in endpoints.</summary>
    public class OutsideServicesTests
    {
        /// <summary>
        /// A loopback URL that these tests expect to refuse connections, used to make uploads and
        /// version fetches fail.
        /// </summary>
        private const string Unreachable = "http://127.0.0.1:9/upload";

        private static Settings Configured() => new Settings
        {
            WebSearchUrl = TestEnvironment.ServerUrl + "/res/v1/web/search",
            TelemetryUrl = TestEnvironment.ServerUrl + "/upload",
            UpdateCheckUrl = TestEnvironment.ServerUrl + "/version.txt",
        };

        /// <summary>
        /// Uploads from every test pile up in one static list, so each upload is parsed as JSON and
        /// filtered by its kind field to keep one service's checks apart from the others.
        /// </summary>
        internal static List<JsonElement> UploadsOf(string kind) => ModelServiceStandIn.Uploads
            .Select(u => JsonDocument.Parse(u.ToJsonString()).RootElement).Where(u => u.GetProperty("kind").GetString() == kind).ToList();

        [Fact]
        public async Task WebSearch_AnswersWithAKeyAndSaysSoWithout()
        {
            var settings = Configured();
            var (_, tools) = TestEnvironment.NewPart(settings);
            // Without WebSearchApiKey the tool answers with a text notice instead of failing.
            Assert.Contains("Keine Web-Recherche verfuegbar", await TestEnvironment.Call(tools, "search_web", "{\"query\":\"Bohrung\"}"));

            // The key is set on the same Settings object after the tools were built, and the next
            // call uses it, so the tools read their settings at call time.
            settings.WebSearchApiKey = "search-key";
            var found = JsonDocument.Parse(await TestEnvironment.Call(tools, "search_web", "{\"query\":\"Blech Abwicklung\"}")).RootElement;
            Assert.True(found.GetProperty("success").GetBoolean());
            Assert.Equal("Blechteile abwickeln", found.GetProperty("results")[0].GetProperty("title").GetString());
            Assert.Equal(0, JsonDocument.Parse(await TestEnvironment.Call(tools, "search_web", "{\"query\":\"xyzzy\"}")).RootElement.GetProperty("results_count").GetInt32());
        }

        [Fact]
        public async Task Feedback_IsPostedWithKindTextAndEmailOnlyWhenConfigured()
        {
            // A default Settings has no TelemetryUrl, so nothing is posted and the call returns
            // false.
            Assert.False(await TelemetryUploader.SendAsync(new Settings(), "feedback", "nicht gesendet", "a@b.de"));
            Assert.True(await TelemetryUploader.SendAsync(Configured(), "feedback", "Tolles Add-in", "kim@example.de"));
            // Single relies on this being the only feedback upload in the shared list.
            var sent = UploadsOf("feedback").Single();
            Assert.Equal("Tolles Add-in", sent.GetProperty("text").GetString());
            Assert.Equal("kim@example.de", sent.GetProperty("email").GetString());
            Assert.False(await TelemetryUploader.SendAsync(new Settings { TelemetryUrl = Unreachable }, "feedback", "x"));
        }

        [Fact]
        public async Task BetaUpload_SendsOnlyWhatIsNewAndRetriesAfterAFailure()
        {
            BetaLog.Enabled = true;
            try
            {
                BetaLog.ClearFile();
                BetaLog.LogError("Test", "erster Eintrag", null);
                // A failed upload must not count as sent, so the next successful try still carries
                // the first entry.
                await BetaLog.TryUploadAsync(new Settings { TelemetryUrl = Unreachable });
                Assert.Empty(UploadsOf("beta_diagnostics"));

                await BetaLog.TryUploadAsync(Configured());
                var first = UploadsOf("beta_diagnostics").Single().GetProperty("text").GetString();
                // The first successful upload sends the whole file, heading included.
                Assert.Contains("# Obnolor Beta-Diagnostik", first);
                Assert.Contains("erster Eintrag", first);

                BetaLog.LogError("Test", "zweiter Eintrag", null);
                // Trace: after the second entry the third try sends only that entry as a section
                // starting with "## ", and the fourth finds nothing new and posts nothing, which
                // leaves two uploads in total.
                await BetaLog.TryUploadAsync(Configured());
                await BetaLog.TryUploadAsync(Configured());
                var uploads = UploadsOf("beta_diagnostics");
                Assert.Equal(2, uploads.Count);
                Assert.StartsWith("## ", uploads[1].GetProperty("text").GetString());
                Assert.DoesNotContain("erster Eintrag", uploads[1].GetProperty("text").GetString());
                Assert.Contains("zweiter Eintrag", uploads[1].GetProperty("text").GetString());
            }
            finally
            {
                // BetaLog.Enabled is static, so it is reset in finally even when an assertion
                // fails.
                BetaLog.Enabled = false;
            }
        }

        [Fact]
        public async Task ToolGap_OfRunDynamicCodeIsLoggedAndUploaded()
        {
            var settings = Configured();
            settings.BaseUrl = TestEnvironment.ServerUrl;
            settings.AgentModeEnabled = true;
            var (_, tools) = TestEnvironment.NewPart(settings);
            var client = ChatClientFactory.Create(settings, tools);
            await client.SendAsync(new List<ChatMessage> { new ChatMessage { Role = "user", Text = "tool run_dynamic_code {\"code\":\"return 1;\",\"capability_gap\":\"Bemassungstext aendern\"}" } });

            // The gap log is expected to end with a tab-separated line whose last field is the
            // capability_gap text.
            Assert.EndsWith("\tBemassungstext aendern\n", File.ReadAllText(ToolGapLog.FilePath));
            // Last picks the newest tool_gap upload, since earlier calls may already have added
            // some.
            Assert.Equal("Bemassungstext aendern", UploadsOf("tool_gap").Last().GetProperty("text").GetString());
        }

        [Fact]
        public async Task UpdateCheck_ReportsOnlyANewerPublishedVersion()
        {
            // UpdateCheck takes no settings argument, so the update URL is written with Save and
            // read back from the private application-data folder.
            Configured().Save();
            Assert.Equal("1.0.0", UpdateCheck.GetLocalVersionNumber());
            ModelServiceStandIn.PublishedVersion = "1.2.0";
            // The published 1.2.0 is newer than the local 1.0.0 and is returned; an equal version
            // gives null.
            Assert.Equal("1.2.0", await UpdateCheck.CheckForUpdateAsync());
            ModelServiceStandIn.PublishedVersion = "1.0.0";
            Assert.Null(await UpdateCheck.CheckForUpdateAsync());
            // An unreachable URL yields null from both the check and the raw fetch instead of
            // throwing.
            new Settings { UpdateCheckUrl = Unreachable }.Save();
            Assert.Null(await UpdateCheck.CheckForUpdateAsync());
            Assert.Null(await UpdateCheck.FetchRemoteVersionAsync());
        }

        [Fact]
        public void DiagnosticsExport_HoldsLogBetaFileAndUsageButNoKeys()
        {
            var settings = new Settings { WebSearchApiKey = "ws-geheim" };
            settings.CurrentApiKey = "sk-geheim";
            BetaLog.Enabled = true;
            try
            {
                BetaLog.ClearFile();
                BetaLog.LogToolCall("inspect_model", 12, true, 400);
                DebugLog.Log(LogCategory.ApiError, "HTTP 401", "Schluessel sk-geheim abgelehnt");
                var text = File.ReadAllText(DiagnosticsExport.Export(settings));
                Assert.Contains("ApiError HTTP 401", text);
                // 400 characters of tool output are reported as about 100 tokens, one token per
                // four characters.
                Assert.Contains("- inspect_model: 1 Aufrufe, 400 Zeichen", text);
                Assert.Contains("Tool-Aufruf: inspect_model (12 ms, ok, ~100 Tokens)", text);
                // Neither key may appear in the export, including the copy of the model key inside
                // the DebugLog message.
                Assert.DoesNotContain("geheim", text);
            }
            finally
            {
                BetaLog.Enabled = false;
            }
        }
    }
}
