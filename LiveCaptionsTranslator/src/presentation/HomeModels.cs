/*
 * Supplies display data and WPF value converters for the home screen. HomeRecentRecord holds one
 * translated caption pair with its time and session and segment ids, and looks up stored source
 * audio for replay. The two converters turn a bound status string or option object into a short
 * Chinese label or an image source, chosen by the converter parameter. Neither converter writes
 * values back.
 */
using System.Globalization;
using System.Windows.Data;
using LiveCaptionsTranslator.commercial;
using LiveCaptionsTranslator.feedback;

namespace LiveCaptionsTranslator.presentation;

public sealed record HomeRecentRecord(
    string SourceTag,
    string TargetTag,
    string SourceText,
    string TranslatedText,
    string Time,
    string SessionId = "",
    string SegmentId = "")
{
    /// <summary>
    /// PreviewHeading and FullTimestamp start as Time but can each be replaced separately in an
    /// object initializer.
    /// </summary>
    public string PreviewHeading { get; init; } = Time;
    public string FullTimestamp { get; init; } = Time;
    public string ChatIdentity { get; init; } = "";
    public bool HasChatIdentity => !string.IsNullOrWhiteSpace(ChatIdentity);
    /// <summary>
    /// Each read builds a new CaptionAudioStore and searches again, so the result is not cached
    /// between bindings.
    /// </summary>
    public string? SourceAudioPath => new CaptionAudioStore().Find(SessionId, SegmentId);
    /// <summary>
    /// Segments whose id starts with "ocr-", in any letter case, never offer audio even if a file
    /// is found; otherwise a found path must also pass IsPlayableTtsFile.
    /// </summary>
    public bool HasSourceAudio => !SegmentId.StartsWith("ocr-", StringComparison.OrdinalIgnoreCase)
        && SourceAudioPath is { } path
        && CaptionAudioStore.IsPlayableTtsFile(path);
}

public sealed class HomeAudioSummaryConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        string status = value?.ToString() ?? "";
        // Only the ready status is matched exactly; the other arms test substrings in order, so
        // text holding several keywords takes the first arm that matches, e.g. one containing both
        // 失败 and 重启 gives the failure label.
        return status switch
        {
            "音频环境：正常" => "音频已就绪",
            var text when text.Contains("指南") => "请完成配置",
            var text when text.Contains("失败") => "音频配置失败",
            var text when text.Contains("重启") => "请重启电脑",
            var text when text.Contains("Windows") => "请确认安装",
            var text when text.Contains("请选择") => "请选择设备",
            var text when text.Contains("需要配置") => "音频需配置",
            var text when text.Contains("检测") => "音频检测中",
            _ => "音频配置中"
        };
    }

    /// <summary>
    /// Back-conversion returns Binding.DoNothing, which leaves the source value unchanged.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}

public sealed class HomeOptionConverter : IValueConverter
{
    /// <summary>
    /// Reduces the three option types to an id and display name; any other value gets an empty id
    /// and its ToString as the name, so id-based modes fall through to their defaults.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        (string id, string name) = value switch
        {
            CommercialOption option => (option.Id, option.Name),
            recognition.RecognitionLanguageOption option => (option.Code, option.DisplayName),
            PublicPronunciationOption option => (option.Id, option.Name),
            _ => ("", value?.ToString() ?? "")
        };
        string? mode = parameter?.ToString();
        // homeFlag first tries an SVG for four language groups; on a miss it continues into the
        // PNG table below, because that branch also accepts homeFlag.
        if (mode == "homeFlag")
        {
            // Only the part before the first '-' or '_' is matched, so "zh-Hans" and "zh_CN" both
            // use "zh".
            string? flag = id.Split('-', '_')[0].ToLowerInvariant() switch
            {
                "en" => "5bfd0.svg",
                "ja" => "aef2a.svg",
                "ko" => "426b3.svg",
                "zh" or "yue" => "bd692.svg",
                _ => null
            };
            if (flag is not null)
                return HomeIconSources.Svg("pack://application:,,,/GameVoiceCN;component/src/assets/beta13/shell/" + flag);
        }
        if (mode is "flag" or "homeFlag")
        {
            string? flag = id.Split('-', '_')[0].ToLowerInvariant() switch
            {
                "zh" or "yue" => "66f53.png",
                "ja" => "1fe28.png",
                "en" => "flag-en.png",
                "ko" => "flag-kr.png",
                "de" => "flag-de.png",
                "fr" => "flag-fr.png",
                "es" => "flag-es.png",
                "pt" => "flag-pt.png",
                "ru" => "flag-ru.png",
                "it" => "flag-it.png",
                "ar" => "flag-sa.png",
                "hi" => "flag-in.png",
                "id" => "flag-id.png",
                "th" => "flag-th.png",
                "vi" => "flag-vn.png",
                "ms" => "flag-my.png",
                "tl" or "fil" => "flag-ph.png",
                _ => null
            };
            // Returns null for an unlisted language rather than trying the later modes.
            return flag is not null ? HomeIconSources.Flag(flag) : null;
        }
        if (mode == "language")
            return id.Split('-', '_')[0].ToLowerInvariant() switch
            {
                "zh" => "中文",
                "ja" => "日语",
                "en" => "英语",
                "ko" => "韩语",
                _ => name
            };
        if (mode == "gameTitle") return id == "valorant" ? "VALORANT" : name;
        // Uses the first character of the name, or a fallback character when the name is blank;
        // valorant gets an empty string.
        if (mode == "gameInitial") return id == "valorant" ? "" : (string.IsNullOrWhiteSpace(name) ? "游" : name[..1]);
        if (mode is "homeGameIcon" or "gameIcon")
            return id == "valorant"
                ? HomeIconSources.Bitmap("pack://application:,,,/GameVoiceCN;component/src/assets/beta13/brand/valorant-official-red.png")
                : null;
        if (mode == "gameSubtitle") return id == "valorant" ? "无畏契约" : "";

        // Any other parameter, null included, maps style ids to labels in any letter case and
        // otherwise returns the name.
        return id.ToLowerInvariant() switch
        {
            "casual" or "spoken" => "口语",
            "polite" or "formal" => "礼貌",
            "kana" or "hiragana" => "假名",
            "romaji" => "罗马音",
            "none" => "无",
            _ => name
        };
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Binding.DoNothing;
}
