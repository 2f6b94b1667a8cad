/*
 * Writes a meeting to disk as plain text, SRT or WebVTT subtitles, a Word document or a PDF. The
 * TXT, DOCX and PDF exports choose the transcript source in the same order. With plainText set
 * they use speaker-grouped, wrapped lines without timestamps. Otherwise they write one timestamped
 * line per segment, and they fall back to the raw TranscriptText when there are no segments. The
 * text formats build the whole output in a StringBuilder and write it in one async call. DOCX and
 * PDF are produced synchronously and return an already completed task.
 */
using System.IO;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using MeetingScribe.Helpers;
using MeetingScribe.Models;
using QuestPDF.Fluent;
using QuestColors = QuestPDF.Helpers.Colors;

namespace MeetingScribe.Services;

public sealed class ExportService : IExportService
{
    /// <summary>
    /// Sets the QuestPDF license once per process, before any instance can generate a PDF.
    /// </summary>
    static ExportService()
    {
        QuestPDF.Settings.License = QuestPDF.Infrastructure.LicenseType.Community;
    }

    /// <summary>
    /// The header comes first, then the transcript, and the summary goes last under a separator
    /// only when it is non-empty; the DOCX and PDF exports place the summary before the transcript
    /// instead.
    /// </summary>
    public async Task ExportAsTxtAsync(Meeting meeting, string outputPath, bool plainText = false)
    {
        var sb = new StringBuilder();
        sb.AppendLine($"# {meeting.Title}");
        sb.AppendLine($"# {meeting.FormattedDate}  |  {meeting.FormattedDuration}");
        sb.AppendLine();

        if (plainText)
        {
            AppendPlainText(sb, meeting);
        }
        else if (meeting.Segments.Count > 0)
        {
            foreach (var seg in meeting.Segments)
            {
                // FormatTimestamp drops the hour field under one hour, so 125 s becomes 02:05
                // while 3725 s becomes 1:02:05.
                var ts = FormatTimestamp(seg.Start);
                var speaker = seg.HasSpeaker ? $" [{seg.Speaker}]" : "";
                sb.AppendLine($"[{ts}]{speaker} {seg.Text}");
            }
        }
        else
        {
            // With no segments, TranscriptText is written as-is, without wrapping.
            sb.AppendLine(meeting.TranscriptText);
        }

        if (!string.IsNullOrEmpty(meeting.Summary))
        {
            sb.AppendLine();
            sb.AppendLine("---");
            sb.AppendLine();
            sb.AppendLine(Loc.ExportSummaryHeading);
            sb.AppendLine(meeting.Summary);
        }

        await File.WriteAllTextAsync(outputPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Builds numbered cues from the segments alone, so a meeting without segments produces an
    /// empty file. Each cue is an index, a time range, the text and a blank separator line, and a
    /// speaker is written as a &lt;v Name&gt; voice tag before the text.
    /// </summary>
    public async Task ExportAsSrtAsync(Meeting meeting, string outputPath)
    {
        var sb = new StringBuilder();
        var index = 1;

        foreach (var seg in meeting.Segments)
        {
            sb.AppendLine(index.ToString());
            // SRT puts a comma before the milliseconds; the VTT variant uses a period.
            sb.AppendLine($"{FormatSrtTime(seg.Start)} --> {FormatSrtTime(seg.End)}");
            if (seg.HasSpeaker)
            {
                sb.AppendLine($"<v {seg.Speaker}>{seg.Text}");
            }
            else
            {
                sb.AppendLine(seg.Text);
            }
            sb.AppendLine();
            index++;
        }

        await File.WriteAllTextAsync(outputPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Uses the same cue layout as SRT but without indices, after the WEBVTT header and the blank
    /// line that must follow it.
    /// </summary>
    public async Task ExportAsVttAsync(Meeting meeting, string outputPath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("WEBVTT");
        sb.AppendLine();

        foreach (var seg in meeting.Segments)
        {
            sb.AppendLine($"{FormatVttTime(seg.Start)} --> {FormatVttTime(seg.End)}");
            if (seg.HasSpeaker)
            {
                sb.AppendLine($"<v {seg.Speaker}>{seg.Text}");
            }
            else
            {
                sb.AppendLine(seg.Text);
            }
            sb.AppendLine();
        }

        await File.WriteAllTextAsync(outputPath, sb.ToString(), Encoding.UTF8);
    }

    /// <summary>
    /// Every line becomes its own paragraph via AddDocxParagraph, and empty strings act as blank
    /// spacer paragraphs. The using declaration disposes the package when the method returns, after
    /// Save has written the main part.
    /// </summary>
    public Task ExportAsDocxAsync(Meeting meeting, string outputPath, bool plainText = false)
    {
        using var doc = WordprocessingDocument.Create(outputPath, WordprocessingDocumentType.Document);
        var mainPart = doc.AddMainDocumentPart();
        mainPart.Document = new DocumentFormat.OpenXml.Wordprocessing.Document();
        var body = mainPart.Document.AppendChild(new Body());

        // Title
        AddDocxParagraph(body, meeting.Title, fontSize: 28, bold: true);
        // The colour is a hex RGB string without a leading '#', which is the form Open XML
        // expects.
        AddDocxParagraph(body, $"{meeting.FormattedDate}  |  {meeting.FormattedDuration}", fontSize: 10, color: "666666");
        AddDocxParagraph(body, "");

        // Summary
        if (!string.IsNullOrEmpty(meeting.Summary))
        {
            AddDocxParagraph(body, Loc.ExportSummaryHeading, fontSize: 16, bold: true);
            AddDocxParagraph(body, meeting.Summary);
            AddDocxParagraph(body, "");
        }

        // Transcript
        AddDocxParagraph(body, Loc.ExportTranscriptHeading, fontSize: 16, bold: true);

        // Plain mode writes one paragraph per wrapped line, and the empty strings between speaker
        // turns become blank paragraphs.
        if (plainText)
        {
            foreach (var line in BuildPlainTextLines(meeting))
            {
                AddDocxParagraph(body, line);
            }
        }
        else if (meeting.Segments.Count > 0)
        {
            foreach (var seg in meeting.Segments)
            {
                var ts = FormatTimestamp(seg.Start);
                var speaker = seg.HasSpeaker ? $" [{seg.Speaker}]" : "";
                AddDocxParagraph(body, $"[{ts}]{speaker} {seg.Text}");
            }
        }
        else
        {
            AddDocxParagraph(body, meeting.TranscriptText);
        }

        AddDocxParagraph(body, "");
        AddDocxParagraph(body, "Created with MeetingScribe", fontSize: 8, color: "999999");

        mainPart.Document.Save();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Defines one A4 page template that QuestPDF flows over as many pages as the content needs,
    /// repeating the header and footer on each page. GeneratePdf renders synchronously to
    /// outputPath.
    /// </summary>
    public Task ExportAsPdfAsync(Meeting meeting, string outputPath, bool plainText = false)
    {
        var doc = QuestPDF.Fluent.Document.Create(container =>
        {
            container.Page(page =>
            {
                page.Size(QuestPDF.Helpers.PageSizes.A4);
                page.Margin(40);
                page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Segoe UI"));

                // Header
                page.Header().Column(col =>
                {
                    col.Item().Text(meeting.Title).FontSize(22).Bold();
                    col.Item().Text($"{meeting.FormattedDate}  |  {meeting.FormattedDuration}")
                        .FontSize(9).FontColor(QuestColors.Grey.Medium);
                    col.Item().PaddingBottom(10).LineHorizontal(0.5f).LineColor(QuestColors.Grey.Lighten2);
                });

                // Content
                page.Content().Column(col =>
                {
                    // Summary
                    if (!string.IsNullOrEmpty(meeting.Summary))
                    {
                        col.Item().PaddingBottom(5).Text(Loc.ExportSummaryHeading).FontSize(14).Bold();
                        col.Item().PaddingBottom(15).Text(meeting.Summary);
                    }

                    // Transcript
                    col.Item().PaddingBottom(5).Text(Loc.ExportTranscriptHeading).FontSize(14).Bold();

                    if (plainText)
                    {
                        foreach (var line in BuildPlainTextLines(meeting))
                        {
                            col.Item().PaddingBottom(4).Text(line);
                        }
                    }
                    else if (meeting.Segments.Count > 0)
                    {
                        foreach (var seg in meeting.Segments)
                        {
                            // Each segment becomes a row with a 55-point timestamp column, an
                            // 80-point speaker column only when a speaker is set, and the text
                            // filling the remaining width.
                            col.Item().PaddingBottom(3).Row(row =>
                            {
                                var ts = FormatTimestamp(seg.Start);
                                row.ConstantItem(55).Text($"[{ts}]").FontSize(9).FontColor(QuestColors.Grey.Medium);
                                if (seg.HasSpeaker)
                                {
                                    row.ConstantItem(80).Text(seg.Speaker).FontSize(9).Bold().FontColor(QuestColors.Blue.Medium);
                                }
                                row.RelativeItem().Text(seg.Text);
                            });
                        }
                    }
                    else
                    {
                        col.Item().Text(meeting.TranscriptText);
                    }
                });

                // Footer
                page.Footer().AlignCenter().Text("Created with MeetingScribe")
                    .FontSize(8).FontColor(QuestColors.Grey.Medium);
            });
        });

        doc.GeneratePdf(outputPath);
        return Task.CompletedTask;
    }

    private static void AppendPlainText(StringBuilder sb, Meeting meeting)
    {
        foreach (var line in BuildPlainTextLines(meeting))
        {
            sb.AppendLine(line);
        }
    }

    /// <summary>
    /// Without segments, the raw transcript is wrapped directly. Otherwise consecutive segments
    /// with an equal Speaker (null included) are joined by single spaces into one paragraph, with
    /// an empty line between paragraphs. Example: (A,"Hi"), (A,"there"), (B,"Yes") yields "Hi
    /// there", "", "Yes".
    /// </summary>
    private static List<string> BuildPlainTextLines(Meeting meeting)
    {
        var lines = new List<string>();
        if (meeting.Segments.Count == 0)
        {
            WrapText(lines, meeting.TranscriptText, maxLen: 90);
            return lines;
        }

        // Bucket consecutive segments by speaker so each turn becomes one paragraph (no timestamps).
        string? currentSpeaker = null;
        var paragraph = new StringBuilder();

        foreach (var seg in meeting.Segments)
        {
            var speaker = seg.Speaker;
            // A speaker change flushes the collected paragraph; the Length check stops the first
            // segment from emitting an empty paragraph.
            if (speaker != currentSpeaker && paragraph.Length > 0)
            {
                WrapText(lines, paragraph.ToString().Trim(), maxLen: 90);
                lines.Add(string.Empty);
                paragraph.Clear();
            }
            currentSpeaker = speaker;
            if (paragraph.Length > 0)
            {
                paragraph.Append(' ');
            }
            paragraph.Append(seg.Text.Trim());
        }

        // Flushes the final turn without adding a trailing blank line.
        if (paragraph.Length > 0)
        {
            WrapText(lines, paragraph.ToString().Trim(), maxLen: 90);
        }

        return lines;
    }

    /// <summary>Light word-wrap so plain-text exports don't run long lines off the page.</summary>
    private static void WrapText(List<string> lines, string text, int maxLen)
    {
        // Blank or whitespace-only text adds no lines at all, not even an empty one.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        // Keep explicit line breaks from the source text.
        foreach (var raw in text.Split('\n'))
        {
            // TrimEnd also removes a trailing '\r', so CRLF input splits cleanly; lines within
            // maxLen are kept verbatim, including their inner spacing.
            var line = raw.TrimEnd();
            if (line.Length <= maxLen)
            {
                lines.Add(line);
                continue;
            }

            // Packs words greedily, flushing when the line plus a space plus the word would exceed
            // maxLen: with 90, an 85-character line and a 5-letter word give 91, so the line is
            // emitted first. A word longer than maxLen stays unsplit on its own line, and runs of
            // spaces collapse.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var current = new StringBuilder();
            foreach (var word in words)
            {
                if (current.Length > 0 && current.Length + 1 + word.Length > maxLen)
                {
                    lines.Add(current.ToString());
                    current.Clear();
                }
                if (current.Length > 0)
                {
                    current.Append(' ');
                }
                current.Append(word);
            }
            if (current.Length > 0)
            {
                lines.Add(current.ToString());
            }
        }
    }

    // Formatting helpers
    private static string FormatTimestamp(TimeSpan ts) =>
        ts.TotalHours >= 1 ? ts.ToString(@"h\:mm\:ss") : ts.ToString(@"mm\:ss");

    /// <summary>
    /// Hours come from TotalHours and are not capped at 24; 1 h 2 min 3.456 s gives 01:02:03,456.
    /// </summary>
    private static string FormatSrtTime(TimeSpan ts) =>
        $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00},{ts.Milliseconds:000}";

    /// <summary>
    /// Matches FormatSrtTime except for the period WebVTT requires, e.g. 01:02:03.456.
    /// </summary>
    private static string FormatVttTime(TimeSpan ts) =>
        $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";

    /// <summary>
    /// fontSize is given in points and stored doubled, because Open XML measures in half-points, so
    /// 11 becomes "22". The properties are prepended so they stay the run's first child, ahead of
    /// the text and break elements. Empty text yields one empty Text element, which makes a blank
    /// paragraph.
    /// </summary>
    private static void AddDocxParagraph(Body body, string text,
        int fontSize = 11, bool bold = false, string color = null)
    {
        var para = body.AppendChild(new Paragraph());
        var run = para.AppendChild(new Run());
        var props = new RunProperties();
        props.AppendChild(new FontSize { Val = (fontSize * 2).ToString() });
        if (bold) props.AppendChild(new Bold());
        if (color is not null) props.AppendChild(new DocumentFormat.OpenXml.Wordprocessing.Color { Val = color });
        run.PrependChild(props);
        // A newline inside a Text renders as a space, so each line gets its own Text with a break between.
        var lines = text.Split('\n');
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) run.AppendChild(new Break());
            // Preserve keeps leading and trailing spaces that would otherwise be dropped;
            // TrimEnd('\r') strips what CRLF splitting leaves.
            run.AppendChild(new Text(lines[i].TrimEnd('\r')) { Space = SpaceProcessingModeValues.Preserve });
        }
    }
}
