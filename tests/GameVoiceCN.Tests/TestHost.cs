using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using LiveCaptionsTranslator.utils;

namespace GameVoiceCN.Tests;

/// <summary>
/// Runs once before any test: app data goes to a temporary folder, and the DPAPI imports of the
/// main assembly resolve to the crypt32 stand-in built beside the tests.
/// </summary>
internal static class TestHost
{
    public static string Root { get; } = Directory.CreateTempSubdirectory("gvcn-tests-").FullName;

    [ModuleInitializer]
    internal static void Initialize()
    {
        EchoAppData.ConfigureIsolatedRootForTesting(Path.Combine(Root, "appdata"));
        Environment.SetEnvironmentVariable("GAMEVOICE_CRYPT32_KEY", Path.Combine(Root, "crypt32-user.key"));
        NativeLibrary.SetDllImportResolver(typeof(EchoAppData).Assembly, Resolve);
    }

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? searchPath) =>
        name.ToLowerInvariant() is "crypt32.dll" or "crypt32" or "kernel32.dll" or "kernel32"
            ? NativeLibrary.Load(Path.Combine(AppContext.BaseDirectory, "libcrypt32.so"))
            : IntPtr.Zero;
}
