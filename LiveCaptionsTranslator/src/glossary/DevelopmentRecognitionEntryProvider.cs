/*
 * Supplies recognition glossary entries by forwarding each request to a glossary store, which
 * returns the effective entries for the requested profile.
 */
using LiveCaptionsTranslator.models;
using LiveCaptionsTranslator.recognition;

namespace LiveCaptionsTranslator.glossary;

public sealed class DevelopmentRecognitionEntryProvider : IRecognitionEntryProvider
{
    private readonly IGameGlossaryStore glossary;

    public DevelopmentRecognitionEntryProvider(IGameGlossaryStore? store = null)
    {
        // Falls back to a new GameGlossaryStore when no store is passed, so the provider can be
        // built without arguments.
        glossary = store ?? new GameGlossaryStore();
    }

    public Task<IReadOnlyList<GlossaryEntry>> GetEntriesAsync(
        string? profile,
        string language,
        CancellationToken cancellationToken = default)
        => glossary.GetEffectiveEntriesAsync(profile, cancellationToken);
}
