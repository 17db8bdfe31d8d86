/*
 * Wraps a name and a translate delegate as a TranslationProviderBase provider.
 */
using System.Threading;
using System.Threading.Tasks;
using LiveCaptionsTranslator.models;

namespace LiveCaptionsTranslator.translation
{
    public sealed class LegacyTranslationProviderAdapter(
        string name,
        Func<string, CancellationToken, Task<string>> translate) : TranslationProviderBase
    {
        public override string Name { get; } = name;

        protected override Task<string> TranslateCoreAsync(TranslationRequest request, CancellationToken cancellationToken)
        {
            // Only the request's source text and the token reach the delegate; other request
            // fields are ignored.
            return translate(request.SourceText, cancellationToken);
        }
    }
}
