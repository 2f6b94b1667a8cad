// Stand-in for the QuestPDF package (not served here): only the members MeetingScribe's ExportService
// calls. The described page (header, content, footer) is laid out by MigraDocCore (see Layout.cs).

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType? License { get; set; }
    }
}

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// Only Community exists in this stub; QuestPDF also defines Professional and Enterprise.
    /// </summary>
    public enum LicenseType { Community }

    public sealed class TextStyle
    {
        internal float? Size { get; private init; }
        internal string? Family { get; private init; }

        public TextStyle FontSize(float value) => new() { Size = value, Family = Family };
        public TextStyle FontFamily(string value) => new() { Size = Size, Family = value };
    }
}

namespace QuestPDF.Helpers
{
    public sealed record PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static readonly PageSize A4 = new(595.28f, 841.89f);
    }

    public static class Colors
    {
        public static class Grey
        {
            public const string Medium = "#9E9E9E";
            public const string Lighten2 = "#E0E0E0";
        }

        public static class Blue
        {
            public const string Medium = "#2196F3";
        }
    }
}

namespace QuestPDF.Fluent
{
    using QuestPDF.Helpers;
    using QuestPDF.Infrastructure;

    public sealed class Document
    {
        internal List<PageDescriptor> Pages { get; } = [];

        private Document() { }

        public static Document Create(Action<DocumentContainer> handler)
        {
            var document = new Document();
            handler(new DocumentContainer(document));
            return document;
        }

        public void GeneratePdf(string filePath)
        {
            if (Settings.License is null)
            {
                throw new InvalidOperationException("QuestPDF.Settings.License must be set before a document is generated.");
            }
            Layout.Render(this, filePath);
        }
    }

    public sealed class DocumentContainer
    {
        private readonly Document _document;

        internal DocumentContainer(Document document) => _document = document;

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            _document.Pages.Add(page);
        }
    }

    public sealed class PageDescriptor
    {
        internal PageSize PageSize { get; private set; } = PageSizes.A4;
        internal float MarginPoints { get; private set; }
        internal TextStyle TextStyle { get; private set; } = new();
        internal Container HeaderContainer { get; } = new();
        internal Container ContentContainer { get; } = new();
        internal Container FooterContainer { get; } = new();

        public void Size(PageSize size) => PageSize = size;
        public void Margin(float value) => MarginPoints = value;
        public void DefaultTextStyle(Func<TextStyle, TextStyle> handler) => TextStyle = handler(TextStyle);
        public Container Header() => HeaderContainer;
        public Container Content() => ContentContainer;
        public Container Footer() => FooterContainer;
    }

    /// <summary>A slot holding one element (text, line, column or row), with its bottom padding and alignment.</summary>
    public sealed class Container
    {
        internal float Bottom { get; private set; }
        internal bool Centered { get; private set; }
        internal object? Element { get; private set; }

        public Container PaddingBottom(float value)
        {
            Bottom += value;
            return this;
        }

        public Container AlignCenter()
        {
            Centered = true;
            return this;
        }

        public TextDescriptor Text(string? text) => Set(new TextDescriptor(text ?? string.Empty));
        public LineDescriptor LineHorizontal(float size) => Set(new LineDescriptor(size));
        public void Column(Action<ColumnDescriptor> handler) => handler(Set(new ColumnDescriptor()));
        public void Row(Action<RowDescriptor> handler) => handler(Set(new RowDescriptor()));

        private T Set<T>(T element) where T : class
        {
            // A second element set on the same container silently replaces the first here.
            // QuestPDF instead throws when a single-child container is given a second child.
            Element = element;
            return element;
        }
    }

    public sealed class ColumnDescriptor
    {
        internal List<Container> Items { get; } = [];

        public Container Item()
        {
            var item = new Container();
            Items.Add(item);
            return item;
        }
    }

    public sealed class RowDescriptor
    {
        /// <summary>Width in points for constant items, null for relative ones (which share what is left).</summary>
        internal List<(float? Width, Container Item)> Items { get; } = [];

        public Container ConstantItem(float width) => Add(width);
        public Container RelativeItem() => Add(null);

        private Container Add(float? width)
        {
            var item = new Container();
            Items.Add((width, item));
            return item;
        }
    }

    public sealed class TextDescriptor
    {
        internal string Text { get; }
        internal float? Size { get; private set; }
        internal bool IsBold { get; private set; }
        internal string? Color { get; private set; }

        internal TextDescriptor(string text) => Text = text;

        public TextDescriptor FontSize(float value)
        {
            Size = value;
            return this;
        }

        public TextDescriptor Bold()
        {
            IsBold = true;
            return this;
        }

        public TextDescriptor FontColor(string color)
        {
            Color = color;
            return this;
        }
    }

    public sealed class LineDescriptor
    {
        internal float Size { get; }
        internal string? Color { get; private set; }

        internal LineDescriptor(float size) => Size = size;

        public void LineColor(string color) => Color = color;
    }
}
