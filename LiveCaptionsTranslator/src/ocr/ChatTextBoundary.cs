/*
 * Marks OCR chat lines as clipped when they extend past the top or bottom of a BGRA frame. A line
 * is also marked when it reaches the first or last pixel row and that row, within the line's
 * horizontal span, holds a bright pixel much brighter than a neighbour. Input lines are copied and
 * left unchanged.
 */
namespace LiveCaptionsTranslator.ocr
{
    public static class ChatTextBoundary
    {
        public static OcrChatLine[] Annotate(
            IEnumerable<OcrChatLine> lines,
            byte[] pixels,
            int width,
            int height)
        {
            // Four bytes per pixel; checked turns an overflowing size into an OverflowException
            // instead of a wrapped value.
            if (pixels.Length != checked(width * height * 4))
                throw new ArgumentException("Invalid BGRA frame.");
            return lines.Select(line =>
            {
                var copy = line with { };
                copy.IsClipped = line.Y < 0
                    || line.Y + line.Height > height
                    || (line.Y <= 1 && HasTextEdge(line, 0, pixels, width))
                    || (line.Y + line.Height >= height - 1 && HasTextEdge(line, height - 1, pixels, width));
                return copy;
            }).ToArray();
        }

        private static bool HasTextEdge(OcrChatLine line, int y, byte[] pixels, int width)
        {
            // Clamping to 1 and width-2 keeps x-1 and x+1 inside the row, e.g. X=0.4, Width=10
            // scans columns 1 to 11.
            var start = Math.Max(1, (int)Math.Floor(line.X));
            var end = Math.Min(width - 2, (int)Math.Ceiling(line.X + line.Width));
            for (var x = start; x <= end; x++)
            {
                var inside = Brightness(pixels, width, x, y);
                // Pixels at brightness 130 or less count as background, and only a jump of more
                // than 22 counts as an edge.
                if (inside <= 130) continue;
                if (inside - Brightness(pixels, width, x - 1, y) > 22
                    || inside - Brightness(pixels, width, x + 1, y) > 22)
                    return true;
            }
            return false;
        }

        private static int Brightness(byte[] pixels, int width, int x, int y)
        {
            var index = (y * width + x) * 4;
            return (pixels[index] + pixels[index + 1] + pixels[index + 2]) / 3;
        }
    }
}
