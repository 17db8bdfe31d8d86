/*
 * The two OCR modes offered for choice, each with an id, a display title and a description.
 */
namespace LiveCaptionsTranslator.ocr
{
    public sealed record OcrModeOption(string Id, string Title, string Description);

    public static class OcrModeChoices
    {
        public static IReadOnlyList<OcrModeOption> All { get; } =
        [
            new("light", "轻量识别", "资源占用低"),
            new("enhanced", "增强识别", "GPU 加速，占用部分显存")
        ];
    }
}
