// Replacement for QuestPDF: the fluent document, page, column, text and image descriptors this
// program calls. The document is written as a real PDF with PDFsharp.
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent
{
    public sealed class Document
    {
        private readonly List<PageDescriptor> _pages = new();

        static Document() => GlobalFontSettings.UseWindowsFontsUnderWindows = true;

        public static Document Create(Action<DocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document._pages));
            return document;
        }

        public void GeneratePdf(string filePath)
        {
            using var pdf = new PdfDocument();
            foreach (var page in _pages)
                page.Render(pdf.AddPage());
            pdf.Save(filePath);
        }
    }

    public sealed class DocumentContainer
    {
        private readonly List<PageDescriptor> _pages;

        internal DocumentContainer(List<PageDescriptor> pages) => _pages = pages;

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        private PageSize _size = PageSizes.A4;
        private float _margin;
        private TextStyle _style = new();
        private readonly Container _header = new();
        private readonly Container _content = new();

        public void Size(PageSize size) => _size = size;

        /// <summary>
        /// The unit argument is ignored and the value is taken as points; QuestPDF converts by the
        /// unit, though Point is the only unit this stub defines.
        /// </summary>
        public void Margin(float value, Unit unit = Unit.Point) => _margin = value;

        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => _style = handler(new TextStyle());

        public Container Header() => _header;

        public Container Content() => _content;

        /// <summary>
        /// Each page descriptor becomes exactly one PDF page, and content taller than the area is
        /// not moved onto further pages, unlike QuestPDF, which paginates content and repeats the
        /// header on each page.
        /// </summary>
        internal void Render(PdfPage page)
        {
            page.Width = XUnit.FromPoint(_size.Width);
            page.Height = XUnit.FromPoint(_size.Height);
            using var gfx = XGraphics.FromPdfPage(page);
            var area = new XRect(_margin, _margin, _size.Width - 2 * _margin, _size.Height - 2 * _margin);
            double headerHeight = _header.Draw(gfx, _style, area);
            _content.Draw(gfx, _style,
                new XRect(area.X, area.Y + headerHeight, area.Width, Math.Max(0, area.Height - headerHeight)));
        }
    }

    public sealed class TextStyle
    {
        internal float Size { get; private set; } = 12;

        public TextStyle FontSize(float value) { Size = value; return this; }
    }

    public sealed class ColumnDescriptor : Element
    {
        private readonly List<Container> _items = new();

        public Container Item()
        {
            var item = new Container();
            _items.Add(item);
            return item;
        }

        internal override double Draw(XGraphics gfx, TextStyle style, XRect area)
        {
            double y = 0;
            foreach (var item in _items)
                y += item.Draw(gfx, style, new XRect(area.X, area.Y + y, area.Width, Math.Max(0, area.Height - y)));
            return y;
        }
    }

    public sealed class TextDescriptor : Element
    {
        private readonly List<TextSpanDescriptor> _spans = new();

        public TextSpanDescriptor Span(string text) => Add(new TextSpanDescriptor(text, endsLine: false));

        public TextSpanDescriptor Line(string text) => Add(new TextSpanDescriptor(text, endsLine: true));

        private TextSpanDescriptor Add(TextSpanDescriptor span) { _spans.Add(span); return span; }

        /// <summary>Flows the spans word by word, wrapping at the area's width.</summary>
        internal override double Draw(XGraphics gfx, TextStyle style, XRect area)
        {
            double x = 0, y = 0, lineHeight = 0;
            foreach (var span in _spans)
            {
                // Every span is set in Arial, since this stub offers no way to choose a font
                // family, which QuestPDF's text style does.
                var font = new XFont("Arial", span.Size ?? style.Size, span.IsBold ? XFontStyleEx.Bold : XFontStyleEx.Regular);
                var brush = new XSolidBrush(span.Color);
                double height = font.GetHeight();
                lineHeight = Math.Max(lineHeight, height);
                foreach (var word in Regex.Split(span.Text, "(?<= )"))
                {
                    double width = gfx.MeasureString(word, font).Width;
                    if (x > 0 && x + width > area.Width) { y += lineHeight; x = 0; lineHeight = height; }
                    gfx.DrawString(word, font, brush, area.X + x, area.Y + y, XStringFormats.TopLeft);
                    x += width;
                }
                if (span.EndsLine) { y += lineHeight; x = 0; lineHeight = 0; }
            }
            return y + lineHeight;
        }
    }

    public sealed class TextSpanDescriptor
    {
        internal string Text { get; }
        internal bool EndsLine { get; }
        internal float? Size { get; private set; }
        internal bool IsBold { get; private set; }
        internal XColor Color { get; private set; } = XColors.Black;

        internal TextSpanDescriptor(string text, bool endsLine) { Text = text; EndsLine = endsLine; }

        public TextSpanDescriptor Bold() { IsBold = true; return this; }

        public TextSpanDescriptor FontSize(float value) { Size = value; return this; }

        /// <summary>Takes a "#rrggbb" colour.</summary>
        public TextSpanDescriptor FontColor(string hex)
        {
            int rgb = Convert.ToInt32(hex.TrimStart('#'), 16);
            Color = XColor.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
            return this;
        }
    }

    public sealed class ImageDescriptor : Element
    {
        private readonly byte[] _data;
        private bool _fitWidth;

        internal ImageDescriptor(byte[] data) => _data = data;

        public void FitWidth() => _fitWidth = true;

        /// <summary>Draws the image at its own size, or scaled to the area's width (kept within its height).</summary>
        internal override double Draw(XGraphics gfx, TextStyle style, XRect area)
        {
            using var stream = new MemoryStream(_data);
            using var image = XImage.FromStream(stream);
            double width = image.PointWidth, height = image.PointHeight;
            if (_fitWidth)
            {
                double scale = Math.Min(area.Width / width, area.Height / height);
                width *= scale;
                height *= scale;
            }
            gfx.DrawImage(image, area.X, area.Y, width, height);
            return height;
        }
    }
}
