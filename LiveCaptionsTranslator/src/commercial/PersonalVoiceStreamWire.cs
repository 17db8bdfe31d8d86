using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;

/// <summary>
/// The relay's personal voice stream is newline-delimited JSON in the server's camelCase form.
/// </summary>
internal static class PersonalVoiceStreamWire
{
    internal static JsonSerializerOptions Json { get; } = new(JsonSerializerDefaults.Web);
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    /// <summary>
    /// Yields each line without its "\n" or "\r\n"; a last line without a newline is still
    /// yielded. A line longer than maximumLineBytes or not valid UTF-8 fails the stream.
    /// </summary>
    internal static async IAsyncEnumerable<string> Lines(Stream stream, int maximumLineBytes,
        [EnumeratorCancellation] CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var line = new MemoryStream();
        int read;
        while ((read = await stream.ReadAsync(buffer, token)) > 0)
        {
            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != (byte)'\n') continue;
                line.Write(buffer, start, i - start);
                start = i + 1;
                yield return TakeLine(line, maximumLineBytes);
            }
            line.Write(buffer, start, read - start);
            if (line.Length > maximumLineBytes)
                throw new InvalidDataException("个人音色流单行超过长度限制。");
        }
        if (line.Length > 0)
            yield return TakeLine(line, maximumLineBytes);
    }

    private static string TakeLine(MemoryStream line, int maximumLineBytes)
    {
        if (line.Length > maximumLineBytes)
            throw new InvalidDataException("个人音色流单行超过长度限制。");
        var bytes = line.GetBuffer().AsSpan(0, (int)line.Length);
        if (bytes.Length > 0 && bytes[^1] == (byte)'\r') bytes = bytes[..^1];
        try { return StrictUtf8.GetString(bytes); }
        catch (DecoderFallbackException) { throw new InvalidDataException("个人音色流编码无效。"); }
        finally { line.SetLength(0); }
    }
}

/// <summary>
/// Reads a text/event-stream body and yields the data of each event. Multi-line data is joined
/// with "\n", comments and other fields are skipped, and an event still open when the body ends
/// is yielded too.
/// </summary>
internal static class ServerSentEventReader
{
    internal static async IAsyncEnumerable<string> ReadDataAsync(Stream stream, int maximumEventLength,
        [EnumeratorCancellation] CancellationToken token)
    {
        var data = new StringBuilder();
        var pending = false;
        await foreach (var line in PersonalVoiceStreamWire.Lines(stream, maximumEventLength, token))
        {
            if (line.Length == 0)
            {
                if (pending) yield return data.ToString();
                data.Clear();
                pending = false;
                continue;
            }
            if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
            var value = line.AsSpan(5);
            // One optional space after the colon belongs to the field syntax, not the data.
            if (value.Length > 0 && value[0] == ' ') value = value[1..];
            if (pending) data.Append('\n');
            data.Append(value);
            pending = true;
            if (data.Length > maximumEventLength)
                throw new InvalidDataException("个人音色流式事件超过长度限制。");
        }
        if (pending) yield return data.ToString();
    }
}
