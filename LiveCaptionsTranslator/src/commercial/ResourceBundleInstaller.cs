using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// Installs the recognition resources a licence check names before listening starts: each one
/// is taken from the protected cache or downloaded, verified and adopted by the commercial client.
/// Progress is reported in percent.
/// </summary>
public static class ResourceBundleInstaller
{
    public static async Task EnsureAsync(
        ClientGlossaryManifest bundle,
        string displayName,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        utils.DiagnosticLog.Info("resource-install",
            $"正在准备{displayName}；游戏={bundle.GameId}；版本={bundle.ConfigVersion}");
        try
        {
            await CommercialClient.Instance.InstallGlossaryResourcesAsync(
                bundle, progress, cancellationToken);
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException
            or JsonException or InvalidDataException or InvalidOperationException or UnauthorizedAccessException)
        {
            utils.DiagnosticLog.Error("resource-install", displayName + "准备失败。", exception);
            throw new IOException($"{displayName}下载失败，请检查网络后重试。", exception);
        }
    }
}
