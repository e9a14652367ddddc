// Plain stand-in for the media center host's add-in API (Microsoft.MediaCenter.AddIn), which can't
// be had here: only what ThermalAddIn uses. Dialogs are written to Console.Out and answered by a
// line from Console.In.
using System;
using System.Collections;
using System.Threading.Tasks;

namespace Microsoft.MediaCenter.AddIn
{
	public interface IAddInModule
	{
		void Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint);
		void Uninitialize();
	}

	public interface IAddInEntryPoint
	{
		void Launch(AddInHost oAddInHost);
	}

	public delegate void OnDialogCloseDelegate(int dialogResult);

	public enum DialogButtons { Ok = 1 }

	public class AddInHost : MarshalByRefObject
	{
		public HostControl HostControl { get; } = new HostControl();
	}

	public class HostControl : MarshalByRefObject
	{
		// The one pending console read; a line that arrives after a timeout answers the next dialog.
		private static Task<string> m_oLine;

		/// <summary>
		/// Button n answers 99 + n; no answer within timeout seconds, or closed input, answers 5;
		/// any other line answers -1.
		/// </summary>
		public void Dialog(string text, string caption, object[] buttons, int timeout, bool modal, string imagePath, OnDialogCloseDelegate callback)
		{
			Dialog(text, caption, 0, timeout, modal);
			for (int i = 0; i < buttons.Length; i++)
			{
				Console.Out.WriteLine("{0}: {1}", i + 1, buttons[i]);
			}
			if (m_oLine == null)
			{
				m_oLine = Task.Run(() => Console.In.ReadLine());
			}
			if (!m_oLine.Wait(timeout * 1000))
			{
				callback(5);
				return;
			}
			string sLine = m_oLine.Result;
			m_oLine = null;
			int n;
			callback(sLine == null ? 5 : int.TryParse(sLine, out n) && n >= 1 && n <= buttons.Length ? 99 + n : -1);
		}

		public void Dialog(string text, string caption, int buttons, int timeout, bool modal)
		{
			Console.Out.WriteLine("[{0}]\n{1}", caption, text);
		}

		public void CloseApplication()
		{
			Console.Out.WriteLine("Host: closing the add-in's application.");
		}
	}
}
