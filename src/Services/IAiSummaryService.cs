/*
 * Contract for AI summaries in which each call takes an AiProviderConfig, so one implementation
 * can serve several providers. Generating returns a nullable SummaryResult and reports string
 * progress; the other members list models and test the connection.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IAiSummaryService
{
    Task<SummaryResult?> GenerateSummaryAsync(
        string transcriptText,
        AiProviderConfig provider,
        string? outputLanguage,
        IProgress<string>? progress,
        CancellationToken ct);
    Task<IReadOnlyList<string>> GetAvailableModelsAsync(AiProviderConfig provider, CancellationToken ct);
    Task<bool> TestConnectionAsync(AiProviderConfig provider, CancellationToken ct);
}
