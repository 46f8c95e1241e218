using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Compares the installed version with the one published at Settings.UpdateCheckUrl (a text
    /// file holding a version number). An unreachable server means no update, never an error.
    /// </summary>
    public static class UpdateCheck
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        public static string GetLocalVersionNumber() => typeof(UpdateCheck).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

        /// <summary>The published version, or null when it cannot be read.</summary>
        public static async Task<string?> FetchRemoteVersionAsync()
        {
            try
            {
                var text = (await Http.GetStringAsync(Settings.Load().UpdateCheckUrl)).Trim();
                return Version.TryParse(text, out _) ? text : null;
            }
            catch (Exception ex)
            {
                DebugLog.Log(LogCategory.Info, "Update-Pruefung nicht moeglich", ex.Message);
                return null;
            }
        }

        /// <summary>The published version when it is newer than the installed one, else null.</summary>
        public static async Task<string?> CheckForUpdateAsync()
        {
            var remote = await FetchRemoteVersionAsync();
            return remote != null && Version.Parse(remote) > Version.Parse(GetLocalVersionNumber()) ? remote : null;
        }
    }
}
