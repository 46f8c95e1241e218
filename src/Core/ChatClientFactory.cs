/*
 * Chooses the chat client implementation from the API format of the model selected in settings;
 * both OpenAI formats share OpenAiApiClient, and any format not listed falls to ClaudeApiClient.
 */
namespace InventorKI.AddIn.Core
{
    public static class ChatClientFactory
    {
        public static IChatClient Create(Settings settings, InventorTools tools)
        {
            var entry = ModelRegistry.FindById(settings.Model);
            return entry.Format switch
            {
                ApiFormat.OpenAI => new OpenAiApiClient(settings, tools),
                ApiFormat.AzureOpenAI => new OpenAiApiClient(settings, tools),
                ApiFormat.ClaudeCodeCli => new ClaudeCodeClient(settings, tools),
                ApiFormat.CodexCli => new CodexCliClient(settings, tools),
                _ => new ClaudeApiClient(settings, tools),
            };
        }
    }
}
