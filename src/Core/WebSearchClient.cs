/*
 * Runs one web query against the configured search endpoint and flattens the JSON hits into title,
 * URL and snippet records. A failing HTTP status becomes an exception carrying the response body,
 * while a body lacking the expected hit list yields an empty list.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace InventorKI.AddIn.Core
{
    public class WebSearchResult
    {
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
        public string Snippet { get; set; } = "";
    }

    /// <summary>
    /// Web search for search_web through a Brave-Search-style API (GET ?q=&amp;count=, key in the
    /// X-Subscription-Token header, hits under web.results) at Settings.WebSearchUrl.
    /// </summary>
    public static class WebSearchClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        /// <summary>
        /// Only the key is checked; the endpoint address is taken as given.
        /// </summary>
        public static bool IsConfigured(Settings settings) => !string.IsNullOrWhiteSpace(settings?.WebSearchApiKey);

        public static async Task<List<WebSearchResult>> SearchAsync(Settings settings, string query, int count)
        {
            // The query is escaped as one data value, so "screw & nut" reaches the server as a
            // single q parameter instead of being split at the ampersand.
            var url = $"{settings.WebSearchUrl}?q={Uri.EscapeDataString(query ?? "")}&count={count}";
            var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Add("Accept", "application/json");
            req.Headers.Add("X-Subscription-Token", settings.WebSearchApiKey);
            var resp = await Http.SendAsync(req);
            var body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"Websuche fehlgeschlagen ({resp.StatusCode}): {body}");

            var results = new List<WebSearchResult>();
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("web", out var web) && web.TryGetProperty("results", out var hits))
            {
                foreach (var hit in hits.EnumerateArray())
                {
                    // Caps the list locally too, so a server returning more hits than asked still
                    // yields at most count results; a count of zero or less gives an empty list.
                    if (results.Count >= count) break;
                    results.Add(new WebSearchResult
                    {
                        Title = hit.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                        Url = hit.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                        Snippet = hit.TryGetProperty("description", out var d) ? d.GetString() ?? "" : "",
                    });
                }
            }
            return results;
        }
    }
}
