/*
 * Records for a chat parse result: counts, reason tallies, a review flag, and the decision made
 * for each row.
 */
namespace LiveCaptionsTranslator.ocr;

public sealed record ChatParseSummary(int VisualRows, int Messages, int Incomplete, int Rejected,
    IReadOnlyDictionary<string, int> Reasons, bool NeedsReview)
{
    /// <summary>
    /// Starts empty unless an initializer sets it.
    /// </summary>
    public IReadOnlyList<ChatParseDecision> Decisions { get; init; } = Array.Empty<ChatParseDecision>();
}
public sealed record ChatParseDecision(string Outcome, string Reason, ScreenChatMessage? Message);
