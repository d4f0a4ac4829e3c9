// Replacement for QuestPDF: page sizes, in points.
namespace QuestPDF.Helpers
{
    public class PageSize(float width, float height)
    {
        public float Width { get; } = width;
        public float Height { get; } = height;

        public PageSize Landscape() => new(Math.Max(Width, Height), Math.Min(Width, Height));
    }

    public static class PageSizes
    {
        public static PageSize A4 => new(595.28f, 841.89f);
    }
}
