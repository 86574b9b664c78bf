/*
 * Edits the owning MainWindow's TURN settings: on load the fields are copied from it, and OK
 * writes them back, saves the config and reopens every enabled connection of both lists. Manager
 * casts Owner, so the dialog needs a MainWindow as Owner before it loads.
 */
using System;
using System.Linq;
using System.Windows;

namespace ApplicationRemoteConnectionManager
{
	/// <summary>
	/// Edits the owning MainWindow's TURN settings; OK saves them into every connection and relaunches the
	/// enabled ones.
	/// </summary>
	public partial class SettingsDialog : Window
	{
		public SettingsDialog()
		{
			InitializeComponent();
		}

		private MainWindow Manager
		{
			get { return (MainWindow)Owner; }
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			TurnEnabledCheckBox.IsChecked = Manager.IsTurnEnabled;
			TurnUrlTextBox.Text = Manager.TurnUrl;
			TurnPortTextBox.Text = Manager.TurnPort.ToString();
			RequiresTurnAuthCheckBox.IsChecked = Manager.RequiresTurnAuth;
			TurnUserTextBox.Text = Manager.TurnUser;
			TurnPasswordBox.Password = Manager.TurnPassword;
		}

		private void OnOkClicked(object sender, RoutedEventArgs e)
		{
			Manager.IsTurnEnabled = TurnEnabledCheckBox.IsChecked == true;
			Manager.TurnUrl = TurnUrlTextBox.Text.Trim();
			// Text that is not an integer, such as "" or "abc", falls back to
			// MainWindow.DEFAULT_TURN_PORT; no range is checked, so "0" is kept.
			Manager.TurnPort = Int32.TryParse(TurnPortTextBox.Text, out int port) ? port : MainWindow.DEFAULT_TURN_PORT;
			Manager.RequiresTurnAuth = RequiresTurnAuthCheckBox.IsChecked == true;
			Manager.TurnUser = TurnUserTextBox.Text;
			Manager.TurnPassword = TurnPasswordBox.Password;

			Manager.UpdateConfigJson();
			foreach (Connection con in Manager.MyConnections.Concat(Manager.IncomingConnections).Where(x => x.Enabled))
			{
				MainWindow.OpenConnection(con);
			}
			// Closes the dialog, so ShowDialog returns true.
			DialogResult = true;
		}
	}
}
