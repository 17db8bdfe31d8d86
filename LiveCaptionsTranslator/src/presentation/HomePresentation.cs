using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;
using SharpVectors.Converters;

namespace LiveCaptionsTranslator.presentation;

/// <summary>
/// Texts of the home page: remaining time, language names, the masked account e-mail, recent
/// records and the recognition hero state.
/// </summary>
public static class HomePresentation
{
    /// <summary>
    /// Null means the balance has not been read yet. Negative balances show as zero; under an hour
    /// shows minutes, rounded up.
    /// </summary>
    public static string FormatRemaining(long? seconds)
    {
        if (seconds is null)
            return "正在同步余额";
        long value = Math.Max(0, seconds.Value);
        return value >= 3600
            ? $"剩余 {value / 3600} 小时 {value % 3600 / 60:D2} 分钟"
            : $"剩余 {(value + 59) / 60} 分钟";
    }

    /// <summary>
    /// The catalog's name without its bracketed note; an unknown code is shown as it is.
    /// </summary>
    public static string LanguageName(string? code)
    {
        if (string.IsNullOrWhiteSpace(code))
            return "未设置";
        string name = RecognitionLanguageCatalog.All
            .FirstOrDefault(option => option.Code.Equals(code.Trim(), StringComparison.OrdinalIgnoreCase))?.DisplayName
            ?? code.Trim();
        int note = name.IndexOf('（');
        return note > 0 ? name[..note] : name;
    }

    /// <summary>
    /// Keeps the first character of the local part and the whole domain: "alice@example.com"
    /// becomes "a***@example.com".
    /// </summary>
    public static string MaskEmail(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
            return "未登录";
        int at = email.IndexOf('@');
        return at <= 0 ? email[..1] + "***" : email[..1] + "***" + email[at..];
    }

    public static HomeRecentRecord RecentRecord(ChatRecord record, DateTimeOffset now)
    {
        TimeSpan age = now - record.TimestampUtc;
        string time = age < TimeSpan.FromMinutes(1) ? "刚刚"
            : age < TimeSpan.FromHours(1) ? $"{(int)age.TotalMinutes} 分钟前"
            : record.TimestampLocal.Date == now.ToLocalTime().Date ? record.TimestampLocal.ToString("HH:mm")
            : record.TimestampLocal.ToString("M月d日 HH:mm");
        bool chat = record.SegmentId.StartsWith("ocr-", StringComparison.OrdinalIgnoreCase);
        return new HomeRecentRecord(
            LanguageName(record.Language),
            LanguageName(record.TargetLanguage),
            record.SourceText,
            record.TranslatedText,
            time,
            record.SessionId,
            record.SegmentId)
        {
            PreviewHeading = chat ? "文字聊天" : record.Speaker == ChatSpeaker.Self ? "我" : "队友",
            FullTimestamp = record.TimestampLocal.ToString("yyyy-MM-dd HH:mm:ss"),
            ChatIdentity = chat ? record.ChatMetadata?.IdentityLabel ?? "" : "",
        };
    }

    /// <summary>
    /// The hero card's state. A run in progress always lets the user stop it; a start is blocked
    /// only while starting and when the known balance is used up.
    /// </summary>
    public static HomeRecognitionViewState Recognition(
        RecognitionTelemetry telemetry,
        bool isRunning,
        bool starting,
        bool quotaExhausted,
        bool stopped,
        string? failure,
        bool balanceSyncFailed,
        bool audioReady)
    {
        if (starting)
            return new("正在启动", "正在准备识别", "正在检查账号和音频，请稍候。", true, false, false);
        if (isRunning)
        {
            if (telemetry.State == RecognitionRunState.Error)
                return new("连接异常", "停止识别",
                    FirstText(telemetry.Error, telemetry.Message, "识别连接异常，正在尝试恢复。"), false, true, true);
            if (telemetry.State == RecognitionRunState.Loading && telemetry.ReconnectCount > 0)
                return new("正在重连", "停止识别",
                    FirstText(telemetry.Message, "连接中断，正在重新连接。"), true, true, false);
            return new("识别中", "停止识别", FirstText(telemetry.Message, "正在识别队友语音。"), false, true, false);
        }
        if (!string.IsNullOrWhiteSpace(failure))
            return new("启动失败", "开始识别", failure, false, true, true);
        if (quotaExhausted)
            return new("余额不足", "余额不足", "剩余时长已用完，请先充值。", false, false, true);
        if (!audioReady)
            return new("待命", "开始识别", "音频环境尚未就绪，开始前会先检查配置。", false, true, false);
        if (balanceSyncFailed)
            return new("待命", "开始识别", "余额同步失败，开始识别时会重新确认。", false, true, false);
        return stopped
            ? new("已停止", "开始识别", "识别已停止。", false, true, false)
            : new("待命", "开始识别", "点击开始识别队友语音。", false, true, false);
    }

    private static string FirstText(params string?[] values)
        => values.First(value => !string.IsNullOrWhiteSpace(value))!;
}

/// <summary>
/// Images by pack URI, loaded once and frozen so that every page can share them. A missing or
/// unreadable image gives null, which leaves the bound image empty.
/// </summary>
public static class HomeIconSources
{
    private const string ShellFolder = "pack://application:,,,/GameVoiceCN;component/src/assets/beta13/shell/";
    private static readonly Dictionary<string, ImageSource?> cache = new(StringComparer.Ordinal);

    public static ImageSource? Svg(string uri) => Cached("svg:" + uri, () =>
    {
        DrawingGroup? drawing = new SvgViewbox { Source = new Uri(uri, UriKind.RelativeOrAbsolute) }.Drawings;
        return drawing is null ? null : new DrawingImage(drawing);
    });

    public static ImageSource? Flag(string file) => Bitmap(ShellFolder + file);

    public static ImageSource? Bitmap(string uri) => Cached("bitmap:" + uri, () =>
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.UriSource = new Uri(uri, UriKind.RelativeOrAbsolute);
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.EndInit();
        return image;
    });

    private static ImageSource? Cached(string key, Func<ImageSource?> load)
    {
        lock (cache)
        {
            if (cache.TryGetValue(key, out ImageSource? cached))
                return cached;
        }
        ImageSource? image;
        try
        {
            image = load();
            if (image?.CanFreeze == true)
                image.Freeze();
        }
        catch (Exception exception) when (exception is IOException or UriFormatException
            or NotSupportedException or InvalidOperationException or System.Xml.XmlException or FormatException)
        {
            image = null;
        }
        lock (cache)
            cache[key] = image;
        return image;
    }
}

/// <summary>
/// Borderless shell windows draw their own soft shadow, since the system frame and its shadow are
/// turned off for them.
/// </summary>
public static class EchoShellShadow
{
    public static void Attach(Window window)
    {
        if (window.Content is UIElement content && content.Effect is null)
            content.Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 0,
                Opacity = 0.18,
                Color = Colors.Black,
            };
    }
}
