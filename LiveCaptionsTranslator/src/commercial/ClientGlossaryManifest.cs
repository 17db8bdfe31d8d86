/*
 * Immutable record tying one game's config version and schema version to its recognition resource
 * descriptors.
 */
using System.Text.Json;

namespace LiveCaptionsTranslator.commercial;


public sealed record ClientGlossaryManifest(
    int SchemaVersion,
    long ConfigVersion,
    string GameId,
    RecognitionResourceDescriptor[] Resources);
