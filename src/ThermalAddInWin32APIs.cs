/*
 * Declares user32.dll bindings for finding a top-level window by class or title and changing how
 * it is shown.
 */
using System.Runtime.InteropServices;    // DLL support

namespace Vista_Thermal_AddIn
{
	internal sealed class ThermalAddInWin32APIs
	{
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        internal static extern bool ShowWindow(int hWnd, int nCmdShow);
	}
}
