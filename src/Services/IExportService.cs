/*
 * Contract for writing a Meeting to a path as TXT, DOCX, PDF, SRT or VTT; only the first three
 * take a plainText flag, which defaults to false.
 */
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IExportService
{
    Task ExportAsTxtAsync(Meeting meeting, string outputPath, bool plainText = false);
    Task ExportAsDocxAsync(Meeting meeting, string outputPath, bool plainText = false);
    Task ExportAsPdfAsync(Meeting meeting, string outputPath, bool plainText = false);
    Task ExportAsSrtAsync(Meeting meeting, string outputPath);
    Task ExportAsVttAsync(Meeting meeting, string outputPath);
}
