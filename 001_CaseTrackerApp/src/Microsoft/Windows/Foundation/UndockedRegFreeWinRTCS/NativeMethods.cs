/*
 * Declares a P/Invoke entry into Microsoft.WindowsAppRuntime.dll, whose
 * WindowsAppRuntime_EnsureIsLoaded returns an int status.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
