/*
 * An immutable record describing one chat line read from the screen: its channel, player, role,
 * status, extra labels and OCR or timing measurements. EnrichWith merges a second record into a
 * copy, while IdentityLabel and DisplayLabel turn the fields into a " · "-joined caption.
 */
using System.Linq;

namespace LiveCaptionsTranslator.models;

public sealed record ScreenChatMetadata(
    string RawPrefix = "",
    string Channel = "",
    string Player = "",
    string RoleOriginal = "",
    string RoleTranslated = "") {
    public string MessageKind { get; init; } = "player_chat";
    public string ChannelKind { get; init; } = "";
    public string Status { get; init; } = "";
    public string StatusKind { get; init; } = "";
    public string UnclassifiedLabels { get; init; } = "";
    public string Evidence { get; init; } = "";
    public double? OcrConfidence { get; init; }
    public double? OcrRecognitionMs { get; init; }
    public double? MessageProcessingMs { get; init; }
    public double? SubmitDelayMs { get; init; }

    /// <summary>
    /// Returns a new copy and leaves this one unchanged; a null observed returns this. Observed
    /// values can fill blank fields even when they are blank themselves. MessageKind and the
    /// confidence and timing fields always stay as they are.
    /// </summary>
    public ScreenChatMetadata EnrichWith(ScreenChatMetadata? observed) {
        if (observed is null) return this;
        // When this record has no role but observed has one, observed's Player, RoleOriginal and
        // UnclassifiedLabels replace the current values even if those are non-blank. Channel is
        // replaced too while ChannelKind is empty.
        var observedPlayerFills = string.IsNullOrWhiteSpace(RoleOriginal)
            && !string.IsNullOrWhiteSpace(observed.RoleOriginal);
        // Uses Length, so a whitespace-only ChannelKind does not count as empty here, unlike the
        // IsNullOrWhiteSpace checks below.
        var observedChannelWins = ChannelKind.Length == 0 && observed.ChannelKind.Length > 0;
        return this with {
            Player = string.IsNullOrWhiteSpace(Player) || observedPlayerFills
                ? observed.Player
                : Player,
            RoleOriginal = observedPlayerFills ? observed.RoleOriginal : RoleOriginal,
            RoleTranslated = string.IsNullOrWhiteSpace(RoleTranslated)
                ? observed.RoleTranslated
                : RoleTranslated,
            ChannelKind = string.IsNullOrWhiteSpace(ChannelKind)
                ? observed.ChannelKind
                : ChannelKind,
            Channel = observedChannelWins
                || observedPlayerFills && ChannelKind.Length == 0
                || string.IsNullOrWhiteSpace(Channel)
                ? observed.Channel
                : Channel,
            Status = Status.Length == 0 ? observed.Status : Status,
            StatusKind = StatusKind.Length == 0 ? observed.StatusKind : StatusKind,
            UnclassifiedLabels = observedPlayerFills || observedChannelWins
                || UnclassifiedLabels.Length == 0
                ? observed.UnclassifiedLabels
                : UnclassifiedLabels,
            RawPrefix = string.IsNullOrWhiteSpace(RawPrefix)
                ? observed.RawPrefix
                : RawPrefix
        };
    }

    public string IdentityLabel {
        get {
            // Known channel kinds map to fixed Chinese labels; any other kind falls back to the
            // raw Channel text.
            var channel = ChannelKind switch {
                "team" => "队伍",
                "all" => "全体",
                "party" => "组队",
                "private" => "私聊",
                "broadcast" => "广播",
                "system" => "系统",
                _ => Channel
            };
            var role = string.IsNullOrWhiteSpace(RoleTranslated)
                ? RoleOriginal
                : RoleTranslated;
            // For example, Player "A" with role "Healer" gives "A（Healer）" with full-width
            // parentheses; if either part is blank, the other is used alone.
            var player = string.IsNullOrWhiteSpace(role)
                ? Player
                : string.IsNullOrWhiteSpace(Player)
                    ? role
                    : $"{Player}（{role}）";
            var state = StatusKind == "dead" ? "死亡" : Status;
            // UnclassifiedLabels is newline-separated, and any label equal to Channel is dropped.
            // Blank parts are skipped, so an empty record yields "".
            return string.Join(" · ", new[] { channel, state, player }
                .Concat(UnclassifiedLabels
                    .Split('\n', System.StringSplitOptions.RemoveEmptyEntries)
                    .Where(label => label != Channel))
                .Where(value => !string.IsNullOrWhiteSpace(value)));
        }
    }

    /// <summary>
    /// An empty IdentityLabel gives the heading alone, with no trailing separator.
    /// </summary>
    public string DisplayLabel => IdentityLabel.Length == 0
        ? "文字聊天"
        : $"文字聊天 · {IdentityLabel}";
}
