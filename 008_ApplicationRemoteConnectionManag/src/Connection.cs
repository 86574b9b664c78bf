using System;
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace ApplicationRemoteConnectionManager
{
	/// <summary>
	/// One remote connection as the config file stores it (ndi.networks.apps[]), and the command line the
	/// Remote helper runs it with.
	/// </summary>
	public class Connection : INotifyPropertyChanged
	{
		private string _name;
		private bool _enabled;
		private string _talkback = "None";

		public event PropertyChangedEventHandler PropertyChanged;

		public string Uuid { get; set; }

		public string Name
		{
			get { return _name; }
			set { _name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); }
		}

		public bool Enabled
		{
			get { return _enabled; }
			set { _enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); }
		}

		public bool IsIncoming { get; set; }
		public string Token { get; set; } = String.Empty;
		public bool IsTurn { get; set; }
		public int TurnPort { get; set; } = MainWindow.DEFAULT_TURN_PORT;
		// The three TURN strings are stored as MainWindow.EncodeTurn wrote them.
		public string TurnUrl { get; set; } = String.Empty;
		public string TurnUserName { get; set; } = String.Empty;
		public string TurnPassword { get; set; } = String.Empty;
		public bool TurnAuthentication { get; set; } = true;

		public string Talkback
		{
			get { return _talkback; }
			set { _talkback = value ?? "None"; }
		}

		public bool TalkbackEnabled { get; set; }

		/// <summary>The helper's command line, Base64 of DPAPI data (machine scope, entropy MainWindow.KEY).</summary>
		public string Args { get; set; } = String.Empty;

		public void UpdateExeArgs()
		{
			UpdateExeArgs(Talkback, TalkbackEnabled ? 1 : 0);
		}

		public void UpdateExeArgs(string talkback, int talkbackEnabled)
		{
			byte[] secretBytes = Encoding.UTF8.GetBytes(MainWindow.KEY);
			byte[] argBytes = Encoding.UTF8.GetBytes(BuildExeArgs(talkback, talkbackEnabled));
			Args = Convert.ToBase64String(ProtectedData.Protect(argBytes, secretBytes, DataProtectionScope.LocalMachine));
		}

		/// <summary>
		/// The plain command line: the connection is named by alias and serial as "/shutdown" names it; an own
		/// connection carries the user's token key, an incoming one its link token.
		/// </summary>
		public string BuildExeArgs(string talkback, int talkbackEnabled)
		{
			var args = new StringBuilder();
			args.AppendFormat("/alias={0} /serial={1}", Quote(Name), Quote(Uuid));
			if (IsIncoming)
			{
				args.AppendFormat(" /token={0}", Quote(Token));
			}
			else
			{
				args.AppendFormat(" /tokenkey={0}", Quote(ReadTokenKey()));
			}
			if (IsTurn)
			{
				args.AppendFormat(" /turn={0} /turnport={1}", Quote(TurnUrl), TurnPort);
				if (TurnAuthentication)
				{
					args.AppendFormat(" /turnuser={0} /turnpassword={1}", Quote(TurnUserName), Quote(TurnPassword));
				}
			}
			args.AppendFormat(" /talkback={0} /talkbackenabled={1}", Quote(talkback ?? "None"), talkbackEnabled);
			return args.ToString();
		}

		private static string Quote(string value)
		{
			return "\"" + (value ?? String.Empty).Replace("\"", "\\\"") + "\"";
		}

		private static string ReadTokenKey()
		{
			try
			{
				return Registry.GetValue("HKEY_CURRENT_USER\\Software\\NDI\\WebRTC", "TokenKey", null) as string;
			}
			catch
			{
				return null;
			}
		}
	}
}
