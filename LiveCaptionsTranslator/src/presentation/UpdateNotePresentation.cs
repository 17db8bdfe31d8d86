/*
 * Splits release-note text into titled notes, using blank-line-separated paragraphs. The first
 * line of each paragraph is the title and the remaining lines are the description. The first
 * paragraph gets the "stability" icon and every later one gets "fix".
 */
namespace LiveCaptionsTranslator.presentation
{
    internal static class UpdateNotePresentation
    {
        internal static Note[] Parse(string notes)
        {
            // Blank or missing notes are replaced by a placeholder message, so at least one note
            // is produced.
            string body = string.IsNullOrWhiteSpace(notes) ? "暂无更新说明。" : notes.Trim();
            // CRLF is normalised first, so Windows line endings split on blank lines the same way.
            return body
                .Replace("\r\n", "\n")
                .Split("\n\n", StringSplitOptions.RemoveEmptyEntries)
                .Select((paragraph, index) =>
                {
                    string[] lines = paragraph.Split(
                        '\n',
                        StringSplitOptions.RemoveEmptyEntries
                    );
                    string icon = index == 0 ? "stability" : "fix";
                    return new Note(
                        lines[0],
                        string.Join("\n", lines.Skip(1)),
                        $"pack://application:,,,/GameVoiceCN;component/src/assets/pages/modal-update-{icon}.svg"
                    );
                })
                .ToArray();
        }

        internal sealed record Note(string Title, string Description, string Icon);
    }
}
