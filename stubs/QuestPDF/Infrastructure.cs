// Replacement for QuestPDF: settings, licence type, unit and the layout containers this program
// calls, drawn with PDFsharp.
using PdfSharp.Drawing;

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community }

    public enum Unit { Point }

    /// <summary>One slot of the layout: it holds a single element and can draw it.</summary>
    public class Container
    {
        private Element? _child;

        private T Set<T>(T element) where T : Element { _child = element; return element; }

        public Container PaddingTop(float value, Unit unit = Unit.Point)
            => Set(new Padding(value, 0)).Inner;

        public Container PaddingVertical(float value, Unit unit = Unit.Point)
            => Set(new Padding(value, value)).Inner;

        public Fluent.TextSpanDescriptor Text(string text)
        {
            var descriptor = new Fluent.TextDescriptor();
            Set(descriptor);
            return descriptor.Span(text);
        }

        public void Text(Action<Fluent.TextDescriptor> content) => content(Set(new Fluent.TextDescriptor()));

        public void Column(Action<Fluent.ColumnDescriptor> content) => content(Set(new Fluent.ColumnDescriptor()));

        public Fluent.ImageDescriptor Image(byte[] data) => Set(new Fluent.ImageDescriptor(data));

        internal double Draw(XGraphics gfx, Fluent.TextStyle style, XRect area)
            => _child?.Draw(gfx, style, area) ?? 0;
    }

    /// <summary>A laid-out element: draws itself at the top of the area and returns the height it took.</summary>
    public abstract class Element
    {
        internal abstract double Draw(XGraphics gfx, Fluent.TextStyle style, XRect area);
    }

    internal sealed class Padding(float top, float bottom) : Element
    {
        public Container Inner { get; } = new();

        internal override double Draw(XGraphics gfx, Fluent.TextStyle style, XRect area)
        {
            var inner = new XRect(area.X, area.Y + top, area.Width, Math.Max(0, area.Height - top - bottom));
            return top + Inner.Draw(gfx, style, inner) + bottom;
        }
    }
}
