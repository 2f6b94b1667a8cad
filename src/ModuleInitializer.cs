using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MeetingScribe;

/// <summary>
/// Loads the self-contained Windows App Runtime before any WinRT type is touched (the SDK's own
/// generated initializer is turned off in the csproj; NativeMethods.cs is its P/Invoke).
/// </summary>
internal static class ModuleInitializer
{
    [ModuleInitializer]
    internal static void EnsureWindowsAppRuntime()
    {
        Marshal.ThrowExceptionForHR(Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.NativeMethods.WindowsAppRuntime_EnsureIsLoaded());
    }
}
