/*
 * Drives clients built by ChatClientFactory against the ModelServiceStandIn server and checks both
 * sides of each exchange: the HTTP requests the server recorded and the chat history the client
 * appended to. Run sets up one model id, sends a single user message and returns only the requests
 * that this call caused.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using InventorKI.AddIn.Core;
using InventorKI.StandIns;
using Xunit;

namespace InventorKI.Tests
{
    /// <summary>OpenAiApiClient through the factory against the model-service stand-in.</summary>
    public class OpenAiClientTests
    {
        private static (IChatClient Client, List<ChatMessage> History, List<ReceivedRequest> Requests) Run(string modelId, string key, string text)
        {
            // Azure ids get the server root as base URL because their path starts with
            // /openai/deployments; every other id gets the /v1 prefix that the asserted paths
            // begin with.
            var settings = new Settings { Model = modelId, Provider = ModelRegistry.FindById(modelId).Provider, BaseUrl = TestEnvironment.ServerUrl + (modelId.StartsWith("azure/") ? "" : "/v1") };
            settings.CurrentApiKey = key;
            var (_, tools) = TestEnvironment.NewPart(settings);
            var client = ChatClientFactory.Create(settings, tools);
            // The server's request list is shared by all tests, so this count marks where this
            // call's requests begin.
            int before = ModelServiceStandIn.Requests.Count;
            var history = new List<ChatMessage> { new ChatMessage { Role = "user", Text = text } };
            client.SendAsync(history).GetAwaiter().GetResult();
            return (client, history, ModelServiceStandIn.Requests.Skip(before).ToList());
        }

        [Fact]
        public void OpenAi_ToolRoundWithBearerKey()
        {
            var (client, history, requests) = Run("gpt-4.1", "sk-oai", "tool get_document_type {}");
            Assert.IsType<OpenAiApiClient>(client);
            // The first request is answered with a tool call and the second carries the tool
            // result back, which is why only requests[1] holds a tool role.
            Assert.Equal(2, requests.Count);
            Assert.All(requests, r => Assert.Equal("/v1/chat/completions", r.Path));
            Assert.Equal("Bearer sk-oai", requests[0].Headers["authorization"]);
            Assert.Contains("\"role\":\"tool\"", requests[1].Body);
            Assert.Equal(new[] { "user", "activity", "assistant" }, history.Select(m => m.Role));
            Assert.Equal("Ergebnis von get_document_type: \"Part\"", history[2].Text);
            Assert.Equal(2, client.Usage.RequestCount);
        }

        [Fact]
        public void Azure_UsesDeploymentUrlAndApiKeyHeader_LocalSendsNoKey()
        {
            var (_, history, requests) = Run("azure/gpt-4.1", "az-key", "Hallo Azure");
            var request = Assert.Single(requests);
            // The deployment segment is the model id with its azure/ prefix removed.
            Assert.Equal("/openai/deployments/gpt-4.1/chat/completions", request.Path);
            Assert.Equal("az-key", request.Headers["api-key"]);
            Assert.False(request.Headers.ContainsKey("authorization"));
            Assert.Equal("Du hast geschrieben: Hallo Azure", history.Last().Text);

            (_, _, requests) = Run("llama3.1", "ignored", "Hallo lokal");
            Assert.False(Assert.Single(requests).Headers.ContainsKey("authorization"));
        }

        [Fact]
        public void CaptureViews_PicturesFollowInOneExtraUserMessage()
        {
            var (_, history, requests) = Run("gpt-4.1", "sk-oai", "tool capture_views {\"views\":[\"iso\",\"top\"]}");
            var second = requests[1].Body;
            // Splitting on the prefix gives one more piece than there are matches, so two captured
            // views give three pieces.
            Assert.Equal(2, second.Split("data:image/png;base64,").Length - 1);
            Assert.True(second.IndexOf("\"role\":\"tool\"") < second.IndexOf("Bilder aus capture_views"));
            Assert.Contains("Ergebnis von capture_views", history.Last().Text);
        }
    }
}
