/*
 * Declares a P/Invoke binding to one exported Windows App Runtime function; the first call loads
 * Microsoft.WindowsAppRuntime.dll and returns its int result.
 */
using System.Runtime.InteropServices;
namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
#region NativeMethods
internal static class NativeMethods
{
    [DllImport("Microsoft.WindowsAppRuntime.dll", EntryPoint = "WindowsAppRuntime_EnsureIsLoaded", ExactSpelling = true, CharSet = CharSet.Unicode)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
#endregion
