/*
 * Formats the executing assembly's version for display, using 0.0.0 when the assembly reports
 * none.
 */
using System;
using System.Reflection;

namespace LiveCaptionsTranslator.utils;

public static class AppVersion
{
    /// <summary>
    /// User-visible runtime version, sourced from the assembly identity.
    /// </summary>
    public static string Display =>
        Format(Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0));

    public static string Format(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);

        return version.Revision > 0
            ? version.ToString(4)
            : version.Build >= 0
                ? version.ToString(3)
                : version.ToString(2);
    }
}
