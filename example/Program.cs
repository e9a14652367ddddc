// The host's part and no more: loads the add-in through its background entry point, and unloads it
// on Ctrl+C.
using System;
using System.Collections;
using Microsoft.MediaCenter.AddIn;
using Vista_Thermal_AddIn;

namespace Example
{
	internal static class Program
	{
		private static void Main()
		{
			ThermalAddIn oAddIn = new ThermalAddIn();
			oAddIn.Initialize(new Hashtable(), new Hashtable { { "category", "Background" } });
			Console.CancelKeyPress += (sender, e) => { e.Cancel = true; oAddIn.Uninitialize(); };
			oAddIn.Launch(new AddInHost());
		}
	}
}
