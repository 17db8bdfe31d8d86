using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// JSON snapshot files and stored clips of the commercial caches. A read that fails for any file
/// reason is a cache miss; a write goes to a side file that then replaces the target in one move.
/// </summary>
internal static class CommercialCacheFile {
    private static readonly JsonSerializerOptions JsonOptions = new() {
        PropertyNameCaseInsensitive = true,
    };

    internal static T? Read<T>(string path) where T : class {
        if (!File.Exists(path)) return null;
        try {
            // FileShare.Delete lets a concurrent write move its new file over this one.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
            return JsonSerializer.Deserialize<T>(stream, JsonOptions);
        } catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException) {
            return null;
        }
    }

    internal static Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken) =>
        WriteBytesAsync(path, JsonSerializer.SerializeToUtf8Bytes(value, JsonOptions), cancellationToken);

    internal static async Task WriteBytesAsync(string path, byte[] bytes, CancellationToken cancellationToken) {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken);
            File.Move(temporary, path, true);
        } finally {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
