/*
 * A Media Center add-in that, when launched in the background category, checks a registry flag
 * every five seconds. While a thermal-warning bit is set, it maximizes the Media Center window and
 * shows a two-button dialog with localized text. Initialize stores the lowercased entry-point
 * category and arms the loop. Launch runs the polling loop on its calling thread until
 * Uninitialize clears m_bLoop. The dialog's result comes back through OnBtnClick, where the first
 * button enables the shutdown privilege and forces a system shutdown.
 */
using System;
using System.Collections;
using Microsoft.MediaCenter.AddIn;
using System.Threading;
using Win32 = Vista_Thermal_AddIn.ThermalAddInWin32APIs;
using System.Runtime.InteropServices;    // DLL support 
using Microsoft.Win32;

namespace Vista_Thermal_AddIn
{
	public sealed class ThermalAddIn : MarshalByRefObject, IAddInModule, IAddInEntryPoint
	{
		private string m_sCategory = string.Empty;
        private string m_sException = string.Empty;
		private string ThermalDlgBtn1 = string.Empty;
		private string ThermalDlgBtn2 = string.Empty;
		private string MsgCaption = string.Empty;
		private string MsgContent = string.Empty;
        
        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        /// <summary>
        /// Sequential, Pack = 1 layout matching a TOKEN_PRIVILEGES with a single
        /// LUID_AND_ATTRIBUTES entry, so Count is set to 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TokPriv1Luid newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr h);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        /// <summary>
        /// Win32 flag values; OnBtnClick ORs EWX_SHUTDOWN and EWX_FORCE, passing 0x5 to
        /// ExitWindowsEx.
        /// </summary>
        internal const int SE_PRIVILEGE_ENABLED = 0x00000002;
        internal const int TOKEN_QUERY = 0x00000008;
        internal const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;
        internal const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        internal const int EWX_LOGOFF = 0x00000000;
        internal const int EWX_SHUTDOWN = 0x00000001;
        internal const int EWX_REBOOT = 0x00000002;
        internal const int EWX_FORCE = 0x00000004;
        internal const int EWX_POWEROFF = 0x00000008;
        internal const int EWX_FORCEIFHUNG = 0x00000010;

		/// <summary>
		/// Keeps only the message of the latest exception; each call overwrites the previous one.
		/// </summary>
		private void HandleException(Exception ex)
		{
			m_sException = ex.Message;
		}

        private HostControl m_oHostCtl;
        private bool m_bLoop;
		/// <summary>
		/// Bit mask tested against TH_FLAG: a value of 3 has this bit set and shows the warning,
		/// while 1 does not.
		/// </summary>
		private const long FLAG_THERMAL_WARNING = 2;
        private long m_nException = 0;

		#region IAddInModule Members

		public void Initialize(IDictionary dictAppInfo, IDictionary dictEntryPoint)
		{
			try
			{
				// Lowercasing makes Launch's comparison with "background" case-insensitive. A
				// missing "category" entry throws here, leaving m_sCategory empty so Launch
				// returns early.
				m_sCategory = dictEntryPoint["category"].ToString().ToLower();
				m_bLoop = true;
			}
			catch (Exception e)
			{
				HandleException(e);
			}
		}

		public void Uninitialize()
		{
			if (m_oHostCtl != null)
			{
				// Clearing the flag lets Launch's loop exit after its current sleep; this only
				// happens once Launch has stored the host control.
				m_bLoop = false;
				m_oHostCtl.CloseApplication();
			}
		}

		#endregion

		#region IAddInEntryPoint Members

		public void Launch(AddInHost oAddInHost)
		{
            m_oHostCtl = oAddInHost.HostControl;
            // Other categories only record the host control and return without monitoring.
            if (m_sCategory == null || m_sCategory.CompareTo("background") != 0)
            {
                return;
            }

            // Must run before arrBtns is built, because the array takes the string references
            // current at that moment.
            LocalizationStr(Thread.CurrentThread.CurrentCulture.LCID);
            
			object[] arrBtns = {ThermalDlgBtn1, ThermalDlgBtn2};
            OnDialogCloseDelegate dlgResultDel = new OnDialogCloseDelegate(OnBtnClick);
            // The key stays open for the whole loop. If it is absent, the first GetValueKind call
            // throws, and because the catch sits outside the while, any exception ends monitoring
            // for good.
            RegistryKey oKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\EHMSAS");
            try
            {
                while (m_bLoop)
                {
                    int nTHflag = 0;
                    // Only DWORD values are read; any other value kind leaves the flag at 0 for
                    // that pass.
                    if (oKey.GetValueKind("TH_FLAG") == RegistryValueKind.DWord)
                    {
                        nTHflag = (int)oKey.GetValue("TH_FLAG");
                    }
                    if ((nTHflag & FLAG_THERMAL_WARNING) != 0)
                    {
                        int nHwnd = Win32.FindWindow("eHome Render Window", "Windows Media Center");
                        if (nHwnd != 0)
                        {
                            // 3 is SW_MAXIMIZE, which brings the Media Center render window to
                            // full size before the dialog appears.
                            Win32.ShowWindow(nHwnd, 3);
                        }
                        // Ten-second modal dialog with the two localized buttons. It is requested
                        // again on every pass while the bit stays set, and its result goes to
                        // OnBtnClick.
                        oAddInHost.HostControl.Dialog(MsgContent, MsgCaption, arrBtns, 10, true, null, dlgResultDel);
                    }
                    Thread.Sleep(5000);
                }
            }
            catch (Exception e)
            {
                HandleException(e);
            }
            oKey?.Close();
		}

        /// <summary>
        /// Codes 100 and 101 are the first and second entries of arrBtns, 5 is a timeout and -1 an
        /// error. sMsg is built in every case but displayed only for the error.
        /// </summary>
        public void OnBtnClick(int dialogResult)
        {
            string sMsg = @"You Pressed: ";
            switch (dialogResult)
            {
                case (-1):   sMsg = "Error";
                    ShowDialog(sMsg); 
                    break;
                
                case (5):   sMsg += "Nothing. Dialog timed out.";
                    break;
                
                case (100): sMsg += "Shut Down"; // Button 1 clicked.
                    Shutdown(EWX_SHUTDOWN | EWX_FORCE);
                    break;
                
                case (101): sMsg += "Ignore";  // Button 2 clicked.
                    break;
                
                default: sMsg = "The value passed in=" + dialogResult;
                    break;
            }
        }
        
        public void LocalizationStr(int LangID)
        {
            // The subkey name is the culture LCID in hex, so 1033 reads STR\409. If that subkey
            // does not exist, LocalizationKey is null and the built-in defaults are used.
            RegistryKey LocalizationKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\EHMSAS\STR\{0:X}", LangID));
            ThermalDlgBtn1 = (string)(LocalizationKey?.GetValue("IDS_THRDIALOGBTN1") ?? @"Shut Down");
            ThermalDlgBtn2 = (string)(LocalizationKey?.GetValue("IDS_THRDIALOGBTN2") ?? @"Ignore");
            MsgCaption = (string)(LocalizationKey?.GetValue("IDS_THRDIALOGCAP") ?? @"System Thermal Notice");
            MsgContent = (string)(LocalizationKey?.GetValue("IDS_THRDIALOG") ?? @"Your Fabrikam DEC is overheating. Ensure the\minimum ventilation clearances are met:\\1 inch at each side\2 inches above\4 inches behind* \\* If your Fabrikam DEC is in a cabinet, the rear of the cabinet must be open.\\Your DEC will automatically shut down if the temperature exceeds its operating limit.");
            // Backslashes in the stored text act as line breaks, so "\\" yields a blank line
            // between paragraphs.
            MsgContent = MsgContent.Replace('\\','\n');
            LocalizationKey?.Close();
        }

        /// <summary>
        /// Enables SeShutdownPrivilege on this process token before calling ExitWindowsEx, which
        /// needs it for a shutdown. Return values of the calls are not checked, so a failed
        /// step surfaces only as no shutdown.
        /// </summary>
        public void Shutdown(int flg)
        {
            TokPriv1Luid tp;
            IntPtr hproc = GetCurrentProcess();
            IntPtr htok = IntPtr.Zero;
            OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);
            tp.Count = 1;
            // Zeroed so the struct is fully assigned before being passed by ref;
            // LookupPrivilegeValue then writes the shutdown privilege's LUID.
            tp.Luid = 0;
            tp.Attr = SE_PRIVILEGE_ENABLED;
            LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tp.Luid);
            // A length of 0 with null buffers asks for no previous state; disall false applies
            // only the privilege in tp.
            AdjustTokenPrivileges(htok, false, ref tp, 0, IntPtr.Zero, IntPtr.Zero);
            CloseHandle(htok);
            ExitWindowsEx(flg, 0);
        }

        private void ShowDialog(string sMessage)
        {
            if (m_oHostCtl != null)
            {
                // Error notice with a single OK button and no timeout, sent only once Launch has
                // set the host control.
                m_oHostCtl.Dialog(sMessage, "Windows Media Center Add-In Message", (int)DialogButtons.Ok, 0, true);
            }
        }

		#endregion
	}
}
