using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Microsoft.MediaCenter.AddIn;
using Vista_Thermal_AddIn;
using Xunit;

public class ThermalAddInTests
{
	private static StringWriter Redirect(string sInput)
	{
		StringWriter oOut = new StringWriter();
		Console.SetOut(oOut);
		Console.SetIn(new StringReader(sInput));
		return oOut;
	}

	private static ThermalAddIn Initialize(string sCategory)
	{
		ThermalAddIn oAddIn = new ThermalAddIn();
		oAddIn.Initialize(new Hashtable(), new Hashtable { { "category", sCategory } });
		return oAddIn;
	}

	[Fact]
	public void OtherEntryPointReturnsAtOnceAndOnlyAnErrorAnswerShows()
	{
		StringWriter oOut = Redirect("");
		ThermalAddIn oAddIn = Initialize("More Programs");
		Assert.True(Task.Run(() => oAddIn.Launch(new AddInHost())).Wait(2000));
		oAddIn.OnBtnClick(101);
		oAddIn.OnBtnClick(5);
		Assert.Equal("", oOut.ToString());
		oAddIn.OnBtnClick(-1);
		Assert.StartsWith("[Windows Media Center Add-In Message]\nError", oOut.ToString());
	}
}
