using System.Collections.Concurrent;
using LiveCaptionsTranslator.contracts;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.glossary;

public interface IRecognitionEntryProvider
{
    /// <summary>
    /// Entries are looked up by both profile and language, each a plain string.
    /// </summary>
    Task<IReadOnlyList<GlossaryEntry>> GetEntriesAsync(
        string profile,
        string language,
        CancellationToken cancellationToken = default);
}
