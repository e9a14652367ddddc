// Plain stand-in for the box's thermal monitor: "ThermalMonitor.exe FLAG" keeps FLAG as the DWORD
// TH_FLAG under HKLM\SOFTWARE\EHMSAS, and its setup creates the STR\<LCID in hex> key of the current
// culture, which the add-in reads its strings from.
using System;
using System.Globalization;
using Microsoft.Win32;

namespace ThermalMonitor
{
	internal static class Program
	{
		private static void Main(string[] args)
		{
			RegistryKey oKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EHMSAS");
			oKey.SetValue("TH_FLAG", int.Parse(args[0]), RegistryValueKind.DWord);
			oKey.CreateSubKey(string.Format(@"STR\{0:X}", CultureInfo.CurrentCulture.LCID)).Close();
			oKey.Close();
			Console.WriteLine("TH_FLAG = {0}", args[0]);
		}
	}
}
