using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    /// <summary>
    /// Sends feedback, beta diagnostics and tool gaps to the upload endpoint in
    /// Settings.TelemetryUrl. An empty address means uploads are not configured.
    /// </summary>
    public static class TelemetryUploader
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public static bool IsConfigured(Settings settings) => !string.IsNullOrWhiteSpace(settings?.TelemetryUrl);

        /// <summary>Returns whether the endpoint took the upload; failures are logged, never thrown.</summary>
        public static async Task<bool> SendAsync(Settings settings, string kind, string? text, string? email = null)
        {
            if (!IsConfigured(settings)) return false;
            try
            {
                var json = JsonSerializer.Serialize(new { kind, text, email, sent_utc = DateTime.UtcNow });
                var resp = await Http.PostAsync(settings.TelemetryUrl, new StringContent(json, Encoding.UTF8, "application/json"));
                if (!resp.IsSuccessStatusCode)
                    DebugLog.Log(LogCategory.ApiError, $"Upload ({kind}) HTTP {resp.StatusCode}");
                return resp.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DebugLog.Log(LogCategory.ApiError, $"Upload ({kind}) fehlgeschlagen", ex.Message);
                return false;
            }
        }
    }
}
