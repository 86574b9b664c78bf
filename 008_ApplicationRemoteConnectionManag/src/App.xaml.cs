using System;
using System.Windows;

namespace ApplicationRemoteConnectionManager
{
	public partial class App : Application
	{
		/// <summary>
		/// The launcher/switcher window that hosts this program, given as "/parent=&lt;hwnd&gt;" (the form the
		/// helper gets it in); zero when the program runs on its own.
		/// </summary>
		public static IntPtr SWITCHER_HWND = IntPtr.Zero;

		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);
			foreach (string arg in e.Args)
			{
				if (arg.StartsWith("/parent=", StringComparison.OrdinalIgnoreCase) && long.TryParse(arg.Substring(8), out long hwnd))
				{
					SWITCHER_HWND = new IntPtr(hwnd);
				}
			}

			// Normalises the shared config file before the window loads it.
			ApplicationRemoteConnectionManager.MainWindow.InitializeConfig();
			var window = new ApplicationRemoteConnectionManager.MainWindow();
			window.Deactivated += window.TheWindow_Deactivated;
			if (SWITCHER_HWND != IntPtr.Zero)
			{
				window.BringToForeground(true, SWITCHER_HWND);
			}
			else
			{
				window.Show();
			}
		}
	}
}
