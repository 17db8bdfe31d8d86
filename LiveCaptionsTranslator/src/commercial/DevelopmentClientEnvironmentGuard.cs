/*
 * Validate throws InvalidDataException for a configuration whose Environment is "development" in
 * any letter case, and lets every other value through.
 */
namespace LiveCaptionsTranslator.commercial;

internal static class DevelopmentClientEnvironmentGuard
{
    internal const string DevelopmentEnvironment = "development";

    internal static void Validate(CommercialConfig config)
    {
        if (!string.Equals(config.Environment, DevelopmentEnvironment,
            StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        throw new InvalidDataException(
            "正式版拒绝加载开发环境配置。");
    }

    /// <summary>
    /// This returns false for every endpoint.
    /// </summary>
    internal static bool IsLocalBetaEndpoint(Uri endpoint) => false;
}
