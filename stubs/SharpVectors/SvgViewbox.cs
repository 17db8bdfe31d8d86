// Stand-in for the SharpVectors library (not served here): SvgViewbox reads an SVG file and turns
// its basic shapes (path, rect, circle, ellipse, line, polygon, polyline, nested groups) with their
// fill, stroke and opacity into a WPF drawing. It is not the library's code.
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace SharpVectors.Converters;

public class SvgViewbox : Viewbox
{
    private Uri? source;

    /// <summary>The drawing made from <see cref="Source"/>, or null when there is none.</summary>
    public DrawingGroup? Drawings { get; private set; }

    public Uri? Source
    {
        get => source;
        set
        {
            source = value;
            Drawings = value is null ? null : Load(value);
            Child = Drawings is null ? null : new Image { Source = new DrawingImage(Drawings) };
        }
    }

    private static DrawingGroup Load(Uri uri)
    {
        using var stream = uri.IsAbsoluteUri && uri.IsFile
            ? File.OpenRead(uri.LocalPath)
            : Application.GetResourceStream(uri)?.Stream ?? throw new FileNotFoundException(uri.ToString());
        var root = XDocument.Load(stream).Root ?? throw new InvalidDataException(uri.ToString());
        var group = new DrawingGroup();
        Render(root, group, Brushes.Black, null, 1);
        if (root.Attribute("viewBox")?.Value is { } viewBox)
        {
            var box = Numbers(viewBox);
            if (box.Length == 4)
                group.ClipGeometry = new RectangleGeometry(new Rect(box[0], box[1], box[2], box[3]));
        }
        return group;
    }

    private static void Render(XElement element, DrawingGroup group, Brush? fill, Brush? stroke, double strokeWidth)
    {
        fill = Paint(element, "fill", fill);
        stroke = Paint(element, "stroke", stroke);
        if (Attribute(element, "stroke-width") is { } width)
            strokeWidth = Number(width);
        var geometry = Shape(element);
        if (geometry is not null)
        {
            var opacity = Attribute(element, "opacity") is { } value ? Number(value) : 1;
            var pen = stroke is null ? null : new Pen(stroke, strokeWidth);
            var drawing = new GeometryDrawing(fill, pen, geometry);
            if (opacity < 1)
                group.Children.Add(new DrawingGroup { Opacity = opacity, Children = { drawing } });
            else
                group.Children.Add(drawing);
            return;
        }
        if (element.Name.LocalName is "defs" or "clipPath" or "mask" or "title")
            return;
        foreach (var child in element.Elements())
            Render(child, group, fill, stroke, strokeWidth);
    }

    private static Geometry? Shape(XElement e)
    {
        double N(string name) => Attribute(e, name) is { } value ? Number(value) : 0;
        switch (e.Name.LocalName)
        {
            case "path":
                var data = Attribute(e, "d");
                if (string.IsNullOrWhiteSpace(data))
                    return null;
                var path = Geometry.Parse(data);
                if (Attribute(e, "fill-rule") == "evenodd" && path is StreamGeometry stream)
                    stream.FillRule = FillRule.EvenOdd;
                return path;
            case "rect":
                return new RectangleGeometry(new Rect(N("x"), N("y"), N("width"), N("height")), N("rx"), N("ry") == 0 ? N("rx") : N("ry"));
            case "circle":
                return new EllipseGeometry(new Point(N("cx"), N("cy")), N("r"), N("r"));
            case "ellipse":
                return new EllipseGeometry(new Point(N("cx"), N("cy")), N("rx"), N("ry"));
            case "line":
                return new LineGeometry(new Point(N("x1"), N("y1")), new Point(N("x2"), N("y2")));
            case "polygon":
            case "polyline":
                var points = Numbers(Attribute(e, "points") ?? "");
                if (points.Length < 4)
                    return null;
                var figure = new PathFigure { StartPoint = new Point(points[0], points[1]), IsClosed = e.Name.LocalName == "polygon" };
                for (var i = 2; i + 1 < points.Length; i += 2)
                    figure.Segments.Add(new LineSegment(new Point(points[i], points[i + 1]), true));
                return new PathGeometry { Figures = { figure } };
            default:
                return null;
        }
    }

    private static Brush? Paint(XElement element, string name, Brush? inherited)
    {
        var value = Attribute(element, name);
        if (value is null || value == "currentColor")
            return inherited;
        if (value == "none" || value.StartsWith("url(", StringComparison.Ordinal))
            return null;
        try
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
            if (Attribute(element, name + "-opacity") is { } opacity)
                brush.Opacity = Number(opacity);
            return brush;
        }
        catch (FormatException)
        {
            return inherited;
        }
    }

    /// <summary>An attribute, or the same property inside the element's style attribute.</summary>
    private static string? Attribute(XElement element, string name)
    {
        if (element.Attribute(name)?.Value is { } value)
            return value.Trim();
        foreach (var part in (element.Attribute("style")?.Value ?? "").Split(';'))
        {
            var pair = part.Split(':', 2);
            if (pair.Length == 2 && pair[0].Trim() == name)
                return pair[1].Trim();
        }
        return null;
    }

    private static double Number(string value) =>
        double.Parse(value.Trim().TrimEnd('p', 'x', '%'), NumberStyles.Float, CultureInfo.InvariantCulture);

    private static double[] Numbers(string value) => value
        .Split([' ', ',', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries)
        .Select(Number)
        .ToArray();
}
