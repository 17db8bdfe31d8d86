using System.IO;

namespace LiveCaptionsTranslator.utils;

/// <summary>
/// Single source of truth for Echo's current local application-data root. New Echo installs use
/// %LOCALAPPDATA%\Echo. A legacy GameVoiceCN directory is moved once, at its first startup access,
/// before the current runtime reads any path derived from this resolver.
/// </summary>
public static class EchoAppData
{
    private static string? isolatedRootForTesting;
    /// <summary>
    /// ExecutionAndPublication runs the resolution and any migration exactly once, even when
    /// threads race on first access.
    /// </summary>
    private static readonly Lazy<string> ResolvedRoot = new(ResolveRoot, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>Absolute Echo-owned local application-data root.</summary>
    public static string Root => ResolvedRoot.Value;

    /// <summary>Combines <see cref="Root"/> with relative path segments.</summary>
    public static string PathFor(params string[] parts) => Path.Combine([Root, .. parts]);

    /// <summary>
    /// Verification-only seam. Tests call this before the resolver is touched so generated
    /// runtime artifacts stay in their own temporary directory and never the real AppData.
    /// </summary>
    internal static void ConfigureIsolatedRootForTesting(string root)
    {
        // After the root is resolved the value is fixed for the process, so a later override could
        // not take effect.
        if (ResolvedRoot.IsValueCreated)
        {
            throw new InvalidOperationException("Echo application-data root was already resolved.");
        }
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root))
        {
            throw new ArgumentException("The isolated application-data root must be an absolute path.", nameof(root));
        }
        // Normalized to a full path so every derived path uses one spelling of the root.
        isolatedRootForTesting = Path.GetFullPath(root);
    }

    private static string ResolveRoot()
    {
        if (!string.IsNullOrWhiteSpace(isolatedRootForTesting))
        {
            Directory.CreateDirectory(isolatedRootForTesting);
            return isolatedRootForTesting;
        }

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string currentRoot = Path.Combine(localAppData, "Echo");
        string legacyRoot = Path.Combine(localAppData, "GameVoiceCN");
        string migratedMarker = Path.Combine(currentRoot, ".legacy-migrated");

        // Without a legacy directory, or once a migration has completed, there is nothing to
        // migrate and the current root is just created.
        if (!Directory.Exists(legacyRoot) || File.Exists(migratedMarker))
        {
            Directory.CreateDirectory(currentRoot);
            return currentRoot;
        }

        try
        {
            // A partial copy still returns the current root once every file is copied; a throw
            // leaves files split, so the legacy root remains the single store.
            MigrateLegacyDirectory(legacyRoot, currentRoot);
            File.WriteAllText(migratedMarker, string.Empty);
            return currentRoot;
        }
        catch
        {
            // Keep one canonical store. Never create a third ad-hoc runtime directory.
            return legacyRoot;
        }
    }

    /// <returns>Number of missing files copied; existing Echo files are never overwritten.</returns>
    internal static int MigrateLegacyDirectory(string legacyRoot, string currentRoot)
    {
        if (!Directory.Exists(legacyRoot)) return 0;
        Directory.CreateDirectory(currentRoot);

        // Empty directories are recreated first, because the file pass only creates the parents of
        // files.
        foreach (string directory in Directory.EnumerateDirectories(legacyRoot, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(legacyRoot, directory);
            Directory.CreateDirectory(Path.Combine(currentRoot, relative));
        }

        int copied = 0;
        foreach (string source in Directory.EnumerateFiles(legacyRoot, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(legacyRoot, source);
            string destination = Path.Combine(currentRoot, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Existing files win, so a migration that runs again after a partial copy only fills
            // in the gaps. Legacy files are copied, never moved or deleted.
            if (File.Exists(destination)) continue; // Preserve anything already written by Echo.

            File.Copy(source, destination, overwrite: false);
            copied++;
        }
        return copied;
    }
}
