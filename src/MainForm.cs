/*
 * Reads the proxy settings from the program's current-user registry key and hands each one back
 * through an out parameter, giving false or an empty string for any value that is not stored.
 */
using System;
using Microsoft.Win32;
using PDFPrintCSCL.Properties;

namespace PDFPrintCSCL
{
	public static class MainForm
	{
		/// <summary>
		/// Reads the stored proxy values from the program's registry key; all are off when absent.
		/// </summary>
		public static void GetProxySettings(out bool enabled, out string address, out bool useDefaultCredentials, out string username, out string password, out bool bypass)
		{
			// CreateSubKey opens the key, or creates it if it is missing, so on a first run the
			// reads see an empty key instead of a null one.
			using (RegistryKey rkApp = Registry.CurrentUser.CreateSubKey(Resources.RegistryKey + Resources.AppName))
			{
				enabled = Convert.ToBoolean(rkApp.GetValue("ProxyEnabled", false));
				address = rkApp.GetValue("ProxyAddress", "") as string;
				useDefaultCredentials = Convert.ToBoolean(rkApp.GetValue("ProxyUseDefaultCredentials", false));
				username = rkApp.GetValue("ProxyUser", "") as string;
				password = rkApp.GetValue("ProxyPassword", "") as string;
				bypass = Convert.ToBoolean(rkApp.GetValue("ProxyBypassLocal", false));
			}
		}
	}
}
