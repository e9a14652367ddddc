using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.MediaCenter.AddIn;
using Microsoft.Win32;
using Vista_Thermal_AddIn;
using Xunit;

public class ThermalAddInTests
{
	static ThermalAddInTests()
	{
		// Set before any test touches Registry, so this run keeps its registry under a fresh temp
		// directory.
		Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", TempPath());
	}

	private static string TempPath()
	{
		return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
	}

	private static StringWriter Redirect(TextReader oIn)
	{
		StringWriter oOut = new StringWriter();
		Console.SetOut(oOut);
		Console.SetIn(oIn);
		return oOut;
	}

	private static ThermalAddIn Initialize(string sCategory)
	{
		ThermalAddIn oAddIn = new ThermalAddIn();
		oAddIn.Initialize(new Hashtable(), new Hashtable { { "category", sCategory } });
		return oAddIn;
	}

	private static RegistryKey SetFlag(int nFlag)
	{
		RegistryKey oKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\EHMSAS");
		oKey.SetValue("TH_FLAG", nFlag, RegistryValueKind.DWord);
		// Returns the strings key named by the culture's LCID in hex; for example, 1033 gives
		// STR\409.
		return oKey.CreateSubKey(string.Format(@"STR\{0:X}", CultureInfo.CurrentCulture.LCID));
	}

	private static Thread Launch(ThermalAddIn oAddIn)
	{
		// Runs on its own thread because a Background launch blocks until Uninitialize.
		Thread oLaunch = new Thread(() => oAddIn.Launch(new AddInHost()));
		oLaunch.Start();
		return oLaunch;
	}

	private static Process Mono(string sExe, string sArgs, string sRegistry)
	{
		ProcessStartInfo oInfo = new ProcessStartInfo("mono", sExe + " " + sArgs);
		oInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
		oInfo.UseShellExecute = false;
		oInfo.RedirectStandardInput = true;
		oInfo.RedirectStandardOutput = true;
		// Both child processes get the same path, so the monitor's values reach the example but
		// not this process.
		oInfo.EnvironmentVariables["MONO_REGISTRY_PATH"] = sRegistry;
		return Process.Start(oInfo);
	}

	[Fact]
	public void OtherEntryPointReturnsAtOnceAndOnlyAnErrorAnswerShows()
	{
		StringWriter oOut = Redirect(new StringReader(""));
		ThermalAddIn oAddIn = Initialize("More Programs");
		Assert.True(Launch(oAddIn).Join(2000));
		// 101 answers the second button and 5 a timeout, and neither writes anything.
		oAddIn.OnBtnClick(101);
		oAddIn.OnBtnClick(5);
		Assert.Equal("", oOut.ToString());
		oAddIn.OnBtnClick(-1);
		Assert.StartsWith("[Windows Media Center Add-In Message]\nError", oOut.ToString());
	}

	[Fact]
	public void WarningShowsLocalizedDialogAndUninitializeEndsLaunch()
	{
		RegistryKey oStr = SetFlag(2);
		oStr.SetValue("IDS_THRDIALOGCAP", "Too hot");
		// The backslash in the stored text comes out as a line break.
		oStr.SetValue("IDS_THRDIALOG", @"Hot\Open the cabinet");
		StringReader oIn = new StringReader("2\n");
		StringWriter oOut = Redirect(oIn);
		ThermalAddIn oAddIn = Initialize("Background");
		Thread oLaunch = Launch(oAddIn);
		// The answer is taken once the dialog is up; Launch then waits out its five seconds.
		for (int i = 0; i < 100 && oIn.Peek() != -1; i++)
		{
			Thread.Sleep(100);
		}
		oAddIn.Uninitialize();
		// Succeeds only if Uninitialize made the blocked Launch return.
		Assert.True(oLaunch.Join(20000));
		Assert.Contains("[Too hot]\nHot\nOpen the cabinet\n1: Shut Down\n2: Ignore\nHost: closing", oOut.ToString());
	}

	[Fact]
	public void FlagWithoutBit2ShowsNoDialog()
	{
		// 4 lacks the bit with value 2, so no warning is raised.
		SetFlag(4);
		StringWriter oOut = Redirect(new StringReader(""));
		ThermalAddIn oAddIn = Initialize("Background");
		Thread oLaunch = Launch(oAddIn);
		Thread.Sleep(1000);
		oAddIn.Uninitialize();
		Assert.True(oLaunch.Join(10000));
		Assert.StartsWith("Host: closing", oOut.ToString());
	}

	[Fact]
	public void MissingStringsKeyWarnsWithDefaultsAndMissingFlagKeyEndsLaunch()
	{
		SetFlag(2);
		// With no STR key, the dialog falls back to built-in caption and text.
		Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EHMSAS\STR");
		StringWriter oOut = Redirect(new StringReader(""));
		ThermalAddIn oAddIn = Initialize("Background");
		// Task, not Launch's Thread: under Mono an exception out of a Thread is lost, Wait rethrows it.
		Task oLaunch = Task.Run(() => oAddIn.Launch(new AddInHost()));
		Thread.Sleep(1000);
		oAddIn.Uninitialize();
		Assert.True(oLaunch.Wait(10000));
		Assert.Contains("[System Thermal Notice]\nYour Fabrikam DEC is overheating. Ensure the\nminimum", oOut.ToString());
		Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\EHMSAS");
		// With SOFTWARE\EHMSAS gone, a Background launch must return by itself, without
		// Uninitialize, and without throwing.
		Assert.True(Task.Run(() => Initialize("Background").Launch(new AddInHost())).Wait(10000));
	}

	[Fact]
	public void ShutDownAnswerFromTheExampleShutsDown()
	{
		string sRegistry = TempPath();
		Mono("ThermalMonitor.exe", "2", sRegistry).WaitForExit();
		Process oExample = Mono("example.exe", "", sRegistry);
		// Answers the first button, Shut Down.
		oExample.StandardInput.WriteLine("1");
		string sOut = "";
		Task oRead = Task.Run(() =>
		{
			string sLine;
			while ((sLine = oExample.StandardOutput.ReadLine()) != null && !sLine.StartsWith("ExitWindowsEx"))
			{
				sOut += sLine + "\n";
			}
			// If output ended, sLine is null and appending it leaves sOut unchanged; otherwise
			// this keeps the ExitWindowsEx line.
			sOut += sLine;
		});
		bool bEnded = oRead.Wait(30000);
		// The loop stops reading at ExitWindowsEx, so the process may still be running and is
		// ended here either way.
		oExample.Kill();
		Assert.True(bEnded);
		Assert.Contains("ShowWindow(0x10010, 3)\n[System Thermal Notice]\n", sOut);
		Assert.Contains("AdjustTokenPrivileges(count 1, LUID 19, attributes 2)\nExitWindowsEx(flags 5,", sOut);
	}
}
