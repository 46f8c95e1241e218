/*
 * Accumulates per-response token figures into running totals; the shown code never resets them, so
 * they cover every call to Add.
 */
namespace InventorKI.AddIn.Core
{
    /// <summary>Token counts as the API responses report them, summed over the client's lifetime.</summary>
    public class TokenUsageStats
    {
        public long RequestCount { get; private set; }
        public long InputTokens { get; private set; }
        public long OutputTokens { get; private set; }
        public long CacheCreationInputTokens { get; private set; }
        public long CacheReadInputTokens { get; private set; }
        public long WebSearchRequests { get; private set; }

        public void Add(long input, long output, long cacheCreation, long cacheRead, long webSearches)
        {
            // Each Add call counts as one request, whatever token values it passes, including all
            // zeros.
            RequestCount++;
            InputTokens += input;
            OutputTokens += output;
            CacheCreationInputTokens += cacheCreation;
            CacheReadInputTokens += cacheRead;
            WebSearchRequests += webSearches;
        }
    }
}
