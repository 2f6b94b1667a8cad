/*
 * Contract exposing detected GPU details, a recommended model name and a CUDA availability check.
 */
using System.Management;
using System.Threading.Tasks;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public interface IGpuManagerService
{
    GpuInfo GpuInfo { get; }
    Task<GpuInfo> DetectGpuAsync();
    string GetRecommendedModel();
    bool IsCudaAvailable();
}
