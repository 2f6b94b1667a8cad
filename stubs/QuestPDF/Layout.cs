// Stand-in for QuestPDF's layout engine: turns the described pages into a MigraDocCore document
// (paragraphs, tables for rows, paragraph borders for lines) and renders it with PdfSharpCore.
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using QuestPDF.Infrastructure;
using Fluent = QuestPDF.Fluent;

namespace QuestPDF;

internal static class Layout
{
    static Layout()
    {
        // PdfSharpCore's own resolver answers an unknown family with an arbitrary installed file.
        if (GlobalFontSettings.FontResolver.GetType() == typeof(PdfSharpCore.Utils.FontResolver))
        {
            GlobalFontSettings.FontResolver = new FallbackFontResolver();
        }
    }

    public static void Render(Fluent.Document source, string filePath)
    {
        var document = new Document();
        foreach (var page in source.Pages)
        {
            var section = document.AddSection();
            var setup = section.PageSetup;
            setup.PageWidth = Unit.FromPoint(page.PageSize.Width);
            setup.PageHeight = Unit.FromPoint(page.PageSize.Height);
            setup.LeftMargin = setup.RightMargin = Unit.FromPoint(page.MarginPoints);
            setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(page.MarginPoints);
            var width = page.PageSize.Width - 2 * page.MarginPoints;
            // MigraDoc draws headers and footers inside the margins: the body starts below the header's measured height.
            setup.TopMargin = Unit.FromPoint(page.MarginPoints + Height(page.HeaderContainer, width, page));
            setup.BottomMargin = Unit.FromPoint(page.MarginPoints + Height(page.FooterContainer, width, page));
            Add(page.HeaderContainer, section.Headers.Primary.Elements, width, page.TextStyle, false);
            Add(page.ContentContainer, section.Elements, width, page.TextStyle, false);
            Add(page.FooterContainer, section.Footers.Primary.Elements, width, page.TextStyle, false);
        }

        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(filePath);
    }

    private static double Height(Fluent.Container container, float width, Fluent.PageDescriptor page)
    {
        if (container.Element is null) return 0;
        var scratch = new Document();
        var section = scratch.AddSection();
        section.PageSetup.PageWidth = Unit.FromPoint(width);
        section.PageSetup.PageHeight = Unit.FromPoint(page.PageSize.Height);
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = section.PageSetup.TopMargin = section.PageSetup.BottomMargin = 0;
        Add(container, section.Elements, width, page.TextStyle, false);
        var renderer = new DocumentRenderer(scratch);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1).Max(i => i.LayoutInfo.ContentArea.Y + i.LayoutInfo.ContentArea.Height
            + (i.DocumentObject is Paragraph p ? p.Format.SpaceAfter.Point : 0));
    }

    private static void Add(Fluent.Container container, DocumentElements target, float width, TextStyle style, bool centered)
    {
        centered |= container.Centered;
        switch (container.Element)
        {
            case Fluent.TextDescriptor text:
                var paragraph = NewParagraph(target, style, centered);
                paragraph.Format.SpaceAfter = Unit.FromPoint(container.Bottom);
                var font = paragraph.Format.Font;
                if (text.Size is { } size) font.Size = Unit.FromPoint(size);
                font.Bold = text.IsBold;
                if (text.Color is { } color) font.Color = ToColor(color);
                var lines = text.Text.Replace("\r", "").Split('\n');
                for (var i = 0; i < lines.Length; i++)
                {
                    if (i > 0) paragraph.AddLineBreak();
                    paragraph.AddText(lines[i]);
                }
                break;

            case Fluent.LineDescriptor line:
                var rule = NewParagraph(target, style, centered);
                rule.Format.LineSpacingRule = LineSpacingRule.Exactly;
                rule.Format.LineSpacing = Unit.FromPoint(1);
                rule.Format.SpaceAfter = Unit.FromPoint(container.Bottom);
                rule.Format.Borders.Bottom.Width = Unit.FromPoint(line.Size);
                rule.Format.Borders.Bottom.Color = line.Color is null ? Colors.Black : ToColor(line.Color);
                break;

            case Fluent.ColumnDescriptor column:
                foreach (var item in column.Items)
                {
                    Add(item, target, width, style, centered);
                }
                break;

            case Fluent.RowDescriptor row:
                var table = target.AddTable();
                table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = 0;
                var fixedWidth = row.Items.Sum(i => i.Width ?? 0);
                var relativeCount = row.Items.Count(i => i.Width is null);
                var widths = row.Items.Select(i => i.Width ?? Math.Max(0, width - fixedWidth) / relativeCount).ToList();
                foreach (var w in widths)
                {
                    table.AddColumn(Unit.FromPoint(w));
                }
                var tableRow = table.AddRow();
                tableRow.BottomPadding = Unit.FromPoint(container.Bottom);
                for (var i = 0; i < widths.Count; i++)
                {
                    Add(row.Items[i].Item, tableRow.Cells[i].Elements, widths[i], style, centered);
                }
                break;
        }
    }

    private static Paragraph NewParagraph(DocumentElements target, TextStyle style, bool centered)
    {
        var paragraph = target.AddParagraph();
        if (style.Family is { } family) paragraph.Format.Font.Name = family;
        if (style.Size is { } size) paragraph.Format.Font.Size = Unit.FromPoint(size);
        if (centered) paragraph.Format.Alignment = ParagraphAlignment.Center;
        return paragraph;
    }

    /// <summary>
    /// Only six-digit #RRGGBB colours are read as QuestPDF reads them: this stub forces full
    /// opacity, so an alpha byte in #AARRGGBB is lost. A short #RGB or #ARGB form is taken as a
    /// plain number rather than expanded.
    /// </summary>
    private static Color ToColor(string hex) => new(0xFF000000 | Convert.ToUInt32(hex.TrimStart('#'), 16));

    /// <summary>Resolves installed families as PdfSharpCore does; a family the machine lacks becomes DejaVu Sans.</summary>
    private sealed class FallbackFontResolver : PdfSharpCore.Utils.FontResolver
    {
        public FallbackFontResolver() => NullIfFontNotFound = true;

        public override FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic) =>
            base.ResolveTypeface(familyName, isBold, isItalic) ?? base.ResolveTypeface("DejaVu Sans", isBold, isItalic);
    }
}
