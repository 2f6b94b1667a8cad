/*
 * Detects an NVIDIA GPU through WMI on a background thread and stores the result in GpuInfo, which
 * the model recommendation and CUDA check read. The first video controller whose name contains
 * NVIDIA is used. For RTX cards reporting 4096 MB or less, VRAM is read again from nvidia-smi. A
 * missing card or any failure resets GpuInfo to GpuInfo.None.
 */
using System.Management;
using MeetingScribe.Helpers;
using MeetingScribe.Models;

namespace MeetingScribe.Services;

public sealed class GpuManagerService : IGpuManagerService
{
    /// <summary>
    /// Holds the latest detection result; it stays GpuInfo.None until DetectGpuAsync finds a card.
    /// </summary>
    public GpuInfo GpuInfo { get; private set; } = GpuInfo.None;

    public Task<GpuInfo> DetectGpuAsync()
    {
        return Task.Run(() =>
        {
            try
            {
                AppLog.Write("[GPU] Starting GPU detection via WMI...");
                // Try WMI for GPU info
                using var searcher = new ManagementObjectSearcher(
                    "SELECT Name, AdapterRAM, DriverVersion FROM Win32_VideoController");

                // Adapters are checked in WMI order, and the method returns on the first NVIDIA
                // match, so later adapters are ignored.
                foreach (ManagementObject mo in searcher.Get())
                {
                    var name = mo["Name"]?.ToString() ?? "";
                    AppLog.Write($"[GPU] Found: {name}");

                    if (name.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    {
                        // AdapterRAM is in bytes and may be null, which counts as zero; 4293918720
                        // bytes becomes 4095 MB after integer division.
                        var vram = Convert.ToInt64(mo["AdapterRAM"] ?? 0);
                        var driver = mo["DriverVersion"]?.ToString() ?? "";

                        // WMI AdapterRAM is uint32 (max 4GB), so it caps at 4095 for large GPUs.
                        // Try nvidia-smi for accurate VRAM if WMI gives a suspiciously small value.
                        long vramMb = vram > 0 ? vram / (1024 * 1024) : 0;
                        AppLog.Write($"[GPU] WMI VRAM: {vramMb} MB, Driver: {driver}");

                        // Only RTX-named cards trigger the query, and its value replaces the WMI
                        // one only when it is positive.
                        if (vramMb <= 4096 && name.Contains("RTX", StringComparison.OrdinalIgnoreCase))
                        {
                            var smiVram = QueryVramViaNvidiaSmi();
                            AppLog.Write($"[GPU] nvidia-smi VRAM: {smiVram} MB");
                            if (smiVram > 0) vramMb = smiVram;
                        }

                        GpuInfo = new GpuInfo
                        {
                            IsAvailable = true,
                            Name = name,
                            VramTotalMb = vramMb,
                            DriverVersion = driver
                        };

                        AppLog.Write($"[GPU] CUDA available: {name}, {GpuInfo.VramTotalMb} MB VRAM");
                        return GpuInfo;
                    }
                }
                AppLog.Write("[GPU] No NVIDIA GPU found via WMI");
            }
            catch (Exception ex)
            {
                AppLog.Write($"[GPU] Detection failed: {ex.GetType().Name}: {ex.Message}");
            }

            // Reached when no NVIDIA card matches and after any exception, so a failed
            // re-detection also clears an earlier positive result.
            GpuInfo = GpuInfo.None;
            return GpuInfo;
        });
    }

    /// <summary>
    /// Reads the stored result without running detection itself.
    /// </summary>
    public string GetRecommendedModel() => GpuInfo.RecommendedModel.Name;

    public bool IsCudaAvailable() => GpuInfo.IsAvailable;

    /// <summary>
    /// Returns megabytes, or 0 when nvidia-smi cannot start, runs past five seconds (and is then
    /// killed) or prints no integer on its first line; output "24564" then "8192" yields 24564.
    /// </summary>
    private static long QueryVramViaNvidiaSmi()
    {
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = "nvidia-smi",
                Arguments = "--query-gpu=memory.total --format=csv,noheader,nounits",
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return 0;

            // Read asynchronously so a tool that never closes its output still meets the timeout.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(5000)) { try { proc.Kill(); } catch { } return 0; }
            var output = outputTask.Result.Trim();

            // Output is like "24564" (MB), possibly with multiple GPUs - take the first
            var first = output.Split('\n')[0].Trim();
            if (long.TryParse(first, out var mb))
                return mb;
        }
        catch { }
        return 0;
    }
}
