/*
 * Exports one fixed three-segment meeting through ExportService to TXT, SRT, VTT, DOCX and PDF in
 * a fresh folder per test, then reads each file back and checks timestamps, speakers, summary and
 * title. TXT and PDF are written twice, with and without plainText, to show that timestamps appear
 * only in the timed form. DOCX is opened with the Open XML SDK, and PDF text is extracted by
 * running pdftotext, so that tool must be on the PATH.
 */
using System.Diagnostics;
using DocumentFormat.OpenXml.Packaging;
using MeetingScribe.Models;
using MeetingScribe.Services;
using Xunit;

namespace MeetingScribe.Tests;

/// <summary>Every export format, with and without timestamps.</summary>
public class ExportTests
{
    private readonly ExportService _export = new();
    private readonly string _dir = TestEnvironment.NewFolder();

    /// <summary>
    /// Segments start at 1 s, 4 s and 62 s, and the last two share speaker Ben. 62 s shows as
    /// [01:02] in mm:ss form.
    /// </summary>
    private static Meeting SampleMeeting() => new()
    {
        Title = "Budget review",
        Date = new DateTime(2026, 12, 1, 9, 30, 0),
        Duration = TimeSpan.FromSeconds(75),
        TranscriptText = "We start now. Fine by me. Then we agree.",
        Summary = "The budget was agreed.",
        Segments =
        [
            new() { Start = TimeSpan.FromSeconds(1), End = TimeSpan.FromSeconds(3.5), Text = "We start now.", Speaker = "Anna" },
            new() { Start = TimeSpan.FromSeconds(4), End = TimeSpan.FromSeconds(6), Text = "Fine by me.", Speaker = "Ben" },
            new() { Start = TimeSpan.FromSeconds(62), End = TimeSpan.FromSeconds(65.25), Text = "Then we agree.", Speaker = "Ben" },
        ],
    };

    private string PathFor(string name) => Path.Combine(_dir, name);

    [Fact]
    public async Task TxtWithTimestampsAndPlain()
    {
        await _export.ExportAsTxtAsync(SampleMeeting(), PathFor("t.txt"));
        await _export.ExportAsTxtAsync(SampleMeeting(), PathFor("p.txt"), plainText: true);
        var timed = await File.ReadAllTextAsync(PathFor("t.txt"));
        var plain = await File.ReadAllTextAsync(PathFor("p.txt"));

        Assert.Contains("[01:02] [Ben] Then we agree.", timed);
        Assert.Contains("The budget was agreed.", timed);
        // Plain text: one paragraph per speaker turn, no timestamps.
        Assert.Contains("Fine by me. Then we agree.", plain);
        // The first segment's [00:01] marker belongs in the timed file, so its absence here shows
        // plain mode drops the markers.
        Assert.DoesNotContain("[00:01]", plain);
    }

    [Fact]
    public async Task SubtitlesCarrySegmentTimesAndSpeakers()
    {
        await _export.ExportAsSrtAsync(SampleMeeting(), PathFor("s.srt"));
        await _export.ExportAsVttAsync(SampleMeeting(), PathFor("s.vtt"));
        var srt = await File.ReadAllLinesAsync(PathFor("s.srt"));
        var vtt = await File.ReadAllTextAsync(PathFor("s.vtt"));

        // Each SRT cue takes four lines (number, times, text, blank), so the third cue begins at
        // index 8. 65.25 s renders as 00:01:05,250, with a comma before the milliseconds.
        Assert.Equal(["3", "00:01:02,000 --> 00:01:05,250", "<v Ben>Then we agree."], srt[8..11]);
        Assert.StartsWith("WEBVTT", vtt);
        // VTT uses a dot before the milliseconds. Line endings are folded to \n so the check holds
        // whichever newline the writer used.
        Assert.Contains("00:00:01.000 --> 00:00:03.500\n<v Anna>We start now.", vtt.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task DocxHoldsTitleSummaryAndTranscript()
    {
        var meeting = SampleMeeting();
        // The newline in this summary is what the Text and Break assertions below examine.
        meeting.Summary = "The budget was agreed.\n- Send the minutes";
        await _export.ExportAsDocxAsync(meeting, PathFor("m.docx"));

        using var doc = WordprocessingDocument.Open(PathFor("m.docx"), false);
        var body = doc.MainDocumentPart!.Document.Body!;
        var paragraphs = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
            .Select(p => p.InnerText).ToList();
        Assert.Equal("Budget review", paragraphs[0]);
        Assert.Contains("[00:04] [Ben] Fine by me.", paragraphs);
        // Each summary line stands on its own line: a break between the two texts, no newline in either.
        var summary = body.Elements<DocumentFormat.OpenXml.Wordprocessing.Paragraph>().Single(p => p.InnerText.StartsWith("The budget"));
        Assert.Equal(["The budget was agreed.", "- Send the minutes"], summary.Descendants<DocumentFormat.OpenXml.Wordprocessing.Text>().Select(t => t.Text));
        Assert.Single(summary.Descendants<DocumentFormat.OpenXml.Wordprocessing.Break>());
    }

    [Fact]
    public async Task PdfHoldsTheTranscript()
    {
        await _export.ExportAsPdfAsync(SampleMeeting(), PathFor("m.pdf"));
        await _export.ExportAsPdfAsync(SampleMeeting(), PathFor("p.pdf"), plainText: true);

        var timed = PdfText(PathFor("m.pdf"));
        Assert.StartsWith("%PDF", File.ReadAllText(PathFor("m.pdf")));
        Assert.Contains("Budget review", timed);
        Assert.Contains("The budget was agreed.", timed);
        Assert.Contains("Then we agree.", timed);
        Assert.Contains("[01:02]", timed);
        Assert.DoesNotContain("[01:02]", PdfText(PathFor("p.pdf")));
    }

    /// <summary>The text of a PDF, read back with poppler's pdftotext.</summary>
    private static string PdfText(string path)
    {
        // The trailing dash sends the text to stdout. stdout is read to the end before
        // WaitForExit, so the child cannot stall on a full pipe.
        using var p = Process.Start(new ProcessStartInfo("pdftotext", $"-layout \"{path}\" -") { RedirectStandardOutput = true })!;
        var text = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return text;
    }
}
