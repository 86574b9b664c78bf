/*
 * Keeps a fixed list of eight outgoing connections plus any number of incoming ones, stores them
 * as the apps array under ndi.networks in a shared JSON config file, and starts a helper
 * executable to open, share or shut down each connection. The constructor reads the token key and
 * QR display setting from the registry, loads the config, restores the saved talkback source,
 * writes the config back and then launches every enabled connection. The TURN and talkback
 * dependency properties are the single source that EnsureNumConnections copies onto every
 * connection before UpdateConfigJson serializes them. Each connection's Args is a base64 blob that
 * PrepArgs unprotects before ExecuteWebRtcCommand passes it to the process. The static
 * AddIncomingConnection and InitializeConfig work on the file directly, without a window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Components.UI.Controls;
using Components.UI.Controls.NdiSourceControl;
using Framework.UI;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ApplicationRemoteConnectionManager
{
	public partial class MainWindow : Window
	{
		/// <summary>
		/// The order matters: configuration must be loaded before the saved talkback can be
		/// matched, and UpdateConfigJson must run before the launches so every connection already
		/// carries refreshed arguments from UpdateExeArgs.
		/// </summary>
		public MainWindow()
		{
			InitializeComponent();
			Loaded += OnLoaded;
			// XAML binds straight to this window's dependency properties and the two collections.
			DataContext = this;

			// "None" is the sentinel used throughout for no talkback source; assigning through the
			// property also sets TalkbackToggleEnabled to false.
			if (String.IsNullOrEmpty(Talkback))
			{
				Talkback = "None";
			}

			// Keeps the hint grid's visibility in step with the number of incoming connections.
			IncomingConnections.CollectionChanged += IncomingConnections_CollectionChanged;

			if (ParentPointer != IntPtr.Zero)
			{
				typeof(Window).InvokeMember("_ownerHandle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, this, new object[]{ParentPointer});
			}

			try
			{
				// A missing or blank token key makes a new key, which the connections started below
				// use. Any registry failure takes the same path.
				_tokenKey = Registry.GetValue(HKCU_WEBRTC_KEY, "TokenKey", null) as string;

				if (string.IsNullOrWhiteSpace(_tokenKey))
				{
					GenerateTokenKey();
				}
			}
			catch
			{
				GenerateTokenKey();
			}

			try
			{
				// A missing value falls back to "none", which turns the QR code on; only the exact
				// ordinal string "default" turns it off. OnShowQrClicked writes the inverse
				// mapping.
				string currentFinal = Registry.GetValue(HKCU_WEBRTC_KEY, "Output Display", "none") as string;
				ShowQrCode = String.CompareOrdinal("default", currentFinal) != 0;
			}
			catch
			{
				ShowQrCode = false;
			}

			if (_audioDeviceEnumerator==null)
				_audioDeviceEnumerator = new AudioDeviceEnumerator();

			IEnumerable<AudioInputDevice> localAudioInputDevices = null;
			// The device list is kept so the saved talkback name can be matched against it below.
			if (_showLocalAudioInputDevicesInTalkback)
			{
				localAudioInputDevices = _audioDeviceEnumerator.GetAudioInputDevices();
				NDISourceControlSelector.SetLocalItems(localAudioInputDevices?.Cast<object>());
			}

			// Fills both collections and sets the TURN and talkback properties from the first
			// outgoing connection, so Talkback is only meaningful after this call.
			LoadConfigJson();

			// A local device is stored as "<friendly name>|audio_input_device", so "Desk
			// Mic|audio_input_device" is matched against a device named "Desk Mic".
			if (Talkback.EndsWith("|audio_input_device") && localAudioInputDevices != null && localAudioInputDevices.Count() > 0)
			{
				string deviceNameFromConfig = Talkback.Substring(0, Talkback.LastIndexOf("|audio_input_device"));
				var localSourceList = localAudioInputDevices.Where(device => device.DeviceFriendlyName == deviceNameFromConfig)?.ToList();
				if (localSourceList != null && localSourceList.Count > 0)
				{
					NDISourceControlSelector.SelectedItem = localSourceList.First();
					_restoredTalkbackSource = true;
				}
			}

			if (!_restoredTalkbackSource)
			{
				// Any other non-"None" value is a source's full name. If it is not listed yet, a
				// 250 ms auto refresh starts and OnTalkbackSourceListUpdated selects it when it
				// appears; NDISourceControlItemChanged then stops the refresh and unsubscribes.
				if (Talkback != "None")
				{
					NdiSourceController.RefreshSourceList();
					List<KeyValuePair<string, List<SourceItem>>> sourceList = NdiSourceController.GetCurrentSources;
					if (sourceList.Any(pair => pair.Key == Talkback))
					{
						List<SourceItem> currentItems = sourceList.First(pair => pair.Key == Talkback).Value;
						if (currentItems?.Count > 0)
						{
							NDISourceControlSelector.SelectedItem = currentItems.First();
							_restoredTalkbackSource = true;
						}
						else
						{
							_autoRefreshTalkbackSources = NdiSourceController.StartAutoRefresh(250);
							NdiSourceController.SourcesAdded += OnTalkbackSourceListUpdated;
						}
					}
					else
					{
						_autoRefreshTalkbackSources = NdiSourceController.StartAutoRefresh(250);
						NdiSourceController.SourcesAdded += OnTalkbackSourceListUpdated;
					}
				}
				else
				{
					// No talkback source configured counts as restored, so the toggle stays
					// usable.
					_restoredTalkbackSource = true;
				}
			}

			// Through EnsureNumConnections this pads to eight outgoing connections, copies the
			// TURN and talkback values onto every connection and clears outgoing tokens before
			// writing the file.
			UpdateConfigJson();

			// The talkback toggle stays disabled until the saved source has actually been found
			// and selected.
			if (TalkbackToggleEnabled && !_restoredTalkbackSource)
			{
				TalkbackToggleEnabled = false;
			}

			StartConnections();
			StartIncomingConnections();
			// Re-enumerates local audio devices every time the selector refreshes, so newly
			// plugged-in devices appear.
			NDISourceControlSelector.PreviewRefresh += OnNDISourceControlSelectorOpened;
		}

		/// <summary>
		/// Reloads only the incoming connections, so the outgoing ones in memory keep their state,
		/// then updates hosting and ownership and brings the window up.
		/// </summary>
		public void BringToForeground(bool isHosted, IntPtr parent)
		{
			LoadConfigJson(true);

			IsHosted = isHosted;

			// Re-parents only when a non-zero handle different from the current one is passed.
			if (parent != IntPtr.Zero && parent != ParentPointer)
			{
				ParentPointer = parent;
				// Reflection sets Window's private _ownerHandle field so a native window handle
				// becomes this window's owner.
				typeof(Window).InvokeMember("_ownerHandle", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.SetField, null, this, new object[] {ParentPointer});
			}

			WindowState = WindowState.Normal;
			Show();

			var foregroundWindow = new WindowInteropHelper(this);

			if (foregroundWindow != null && foregroundWindow.Handle != IntPtr.Zero)
			{
				// Asking the system to move the window to the foreground before Activate lets it
				// come to the front when another process triggers this call.
				SetForegroundWindow(foregroundWindow.Handle);
			}

			Activate();
			Focus();
		}
		/// <summary>
		/// Every open, share and shutdown command launches this executable from the application's
		/// base directory.
		/// </summary>
		public static readonly string WEBRTC_EXE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Application.NDI.Remote.x64.exe");
		public static readonly string WEB_SHARE_EXE_PATH = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Application.WebRTCShare.exe");

		/// <summary>
		/// Connections without a Uuid are ignored. If unprotecting fails, PrepArgs returns an empty
		/// string and the process starts with no connection arguments.
		/// </summary>
		public static void OpenConnection(Connection con, bool showNotification=false)
		{
			if (con == null || String.IsNullOrEmpty(con.Uuid))
			{
				return;
			}

			con.UpdateExeArgs();

			string args = PrepArgs(con.Args);

			ExecuteWebRtcCommand(args, showNotification);
		}

		/// <summary>
		/// Works on the config file alone. It gives the connection a Uuid and a name if needed,
		/// marks it incoming, copies TURN and talkback from the first stored outgoing connection,
		/// reuses or renames it against stored entries, writes the file and launches a share with a
		/// notification.
		/// </summary>
		public static void AddIncomingConnection(Connection con)
		{
			if (con == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(con.Uuid))
			{
				con.Uuid = Guid.NewGuid().ToString();
			}

			if (string.IsNullOrWhiteSpace(con.Name))
			{
				con.Name = "Incoming Connection";
			}

			// If the config directory cannot be created, the method returns without writing or
			// launching anything.
			var directoryPath = Path.GetDirectoryName(CONFIG_FILE_PATH);

			if (!Directory.Exists(directoryPath))
			{
				try
				{
					Directory.CreateDirectory(directoryPath);
				}
				catch
				{
					return;
				}
			}

			if (!con.IsIncoming)
			{
				con.IsIncoming = true;
			}

			List<Connection> connections = new List<Connection>();
			List<Connection> incomingConnections = new List<Connection>();

			JObject configJson = null;
			if (File.Exists(CONFIG_FILE_PATH))
			{
				try
				{
					configJson = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
					// Unlike InitializeConfig, there is no apps_version check here; entries of any
					// version are read.
					if (configJson["ndi"] != null && configJson["ndi"]["networks"] != null && configJson["ndi"]["networks"]["apps"] != null)
					{
						var apps = configJson["ndi"]["networks"]["apps"].Children();
						foreach (var app in apps)
						{
							// An entry that fails to deserialize is skipped, and because the apps
							// array is rewritten below, it is dropped from the file.
							try
							{
								var tempcon = JsonConvert.DeserializeObject<Connection>(app.ToString());
								if (tempcon.IsIncoming)
								{
									incomingConnections.Add(tempcon);
								}
								else
								{
									connections.Add(tempcon);
								}
							}
							catch
							{}
						}
					}
				}
				catch
				{
					// An unreadable or unparsable file stops the method, so the existing file is
					// never overwritten.
					return;
				}
			}

			// TURN fields are copied in their stored, protected form. TalkbackEnabled is kept only
			// when a real source other than "none" is named.
			if (connections.Count > 0)
			{
				var tempcon = connections.First();
				con.IsTurn = tempcon.IsTurn;
				con.TurnPort = tempcon.TurnPort;
				con.TurnUrl = tempcon.TurnUrl;
				con.TurnUserName = tempcon.TurnUserName;
				con.TurnPassword = tempcon.TurnPassword;
				con.TurnAuthentication = tempcon.TurnAuthentication;

				con.Talkback = tempcon.Talkback;
				con.TalkbackEnabled = tempcon.TalkbackEnabled && !String.IsNullOrEmpty(tempcon.Talkback) && tempcon.Talkback.ToLower() != "none";
			}

			if (configJson == null)
			{
				configJson = new JObject();
			}
			if (configJson["ndi"] == null)
			{
				configJson["ndi"] = new JObject();
			}
			if (configJson["ndi"]["networks"] == null)
			{
				configJson["ndi"]["networks"] = new JObject();
			}
			// The token's Parent is the "apps" property, so removing it removes the whole key.
			// Adding it back later would throw on a duplicate name.
			if (configJson["ndi"]["networks"]["apps"] != null)
			{
				configJson["ndi"]["networks"]["apps"].Parent.Remove();
			}

			// An incoming entry with the same Token is the same connection: its Uuid is reused and
			// no new entry is added. Otherwise a name clash, checked case-insensitively across
			// both lists, forces a rename.
			var matchedIncomingConnections = incomingConnections.Where(x => x != null && x.Token == con.Token).ToList();
			var sameNamedConnections = incomingConnections.Where(x => x != null && String.Compare(x.Name, con.Name, true) == 0).ToList();
			sameNamedConnections.AddRange(connections.Where(x => x != null && String.Compare(x.Name, con.Name, true) == 0).ToList());
			bool foundMatch = false;
			if (matchedIncomingConnections.Count() + sameNamedConnections.Count() == 0)
			{
				foundMatch = false;
			}
			else if (matchedIncomingConnections.Count() > 0)
			{
				foundMatch = true;
				con.Uuid = matchedIncomingConnections.First().Uuid;
			}
			else if (sameNamedConnections.Count() > 0)
			{
				string newName = con.Name;
				int incrementingValue = 2;

				// Trailing digits become the starting counter. For "Studio 7" this gives base
				// "Studio" and first tries "Studio 7", which clashes and moves on to "Studio 8".
				// "Cam" has no digits and becomes "Cam 2". A name made only of digits, such as
				// "42", becomes "Incoming Connection 2".
				string lastWord = new string(newName.ToArray().Reverse().TakeWhile(Char.IsNumber).Reverse().ToArray());
				if (!String.IsNullOrEmpty(lastWord))
				{
					if (lastWord.Length >= newName.Length)
					{
						newName = "Incoming Connection";
					}
					else
					{
						if (Int32.TryParse(lastWord, out incrementingValue))
						{
							newName = newName.Remove(newName.Length - lastWord.Length, lastWord.Length);
							newName = newName.Trim();
						}
					}
				}

				if (String.IsNullOrEmpty(newName))
				{
					newName = "Incoming Connection";
				}

				string baseName = newName;
				newName = String.Format("{0} {1}", baseName, incrementingValue);

				sameNamedConnections = incomingConnections.Where(x => x != null && String.Compare(x.Name, newName, true) == 0).ToList();
				sameNamedConnections.AddRange(connections.Where(x => x != null && String.Compare(x.Name, newName, true) == 0).ToList());

				// Each candidate is checked against both stored lists until an unused name is
				// found.
				while (sameNamedConnections.Count() > 0)
				{
					++incrementingValue;

					newName = String.Format("{0} {1}", baseName, incrementingValue);

					sameNamedConnections = incomingConnections.Where(x => x != null && String.Compare(x.Name, newName, true) == 0).ToList();
					sameNamedConnections.AddRange(connections.Where(x => x != null && String.Compare(x.Name, newName, true) == 0).ToList());
				}

				con.Name = newName;
			}

			// Arguments are rebuilt after any change to Uuid or Name so the launch uses them.
			con.UpdateExeArgs();
			if (!foundMatch)
			{
				incomingConnections.Add(con);
			}

			var allConnections = connections.ToList();
			allConnections.AddRange(incomingConnections.ToList());

			// The indexer overwrites apps_version in place, while apps, removed above, is appended
			// fresh.
			configJson["ndi"]["networks"]["apps_version"] = CONFIG_VERSION;
			((JObject)configJson["ndi"]["networks"]).Add(new JProperty("apps",JArray.FromObject(allConnections)));
			try
			{
				File.WriteAllText(CONFIG_FILE_PATH, JsonConvert.SerializeObject(configJson, Formatting.Indented));
			}
			catch
			{}

			// A new incoming connection is always opened in share mode; the true flag makes
			// ExecuteWebRtcCommand add /notification.
			string args = PrepArgs(con.Args);
			if (args != null)
			{
				if (!args.ToLower().Contains("/share") )
				{
					args += " /share";
				}
			}
			ExecuteWebRtcCommand(args, true);
		}

		/// <summary>
		/// Normalizes the file. Stored entries are kept only when apps_version is at least 2.
		/// Outgoing connections are padded or trimmed to eight, the first new default is enabled,
		/// outgoing tokens are cleared and every connection's arguments are rebuilt.
		/// </summary>
		public static void InitializeConfig()
		{
			var directoryPath = Path.GetDirectoryName(CONFIG_FILE_PATH);

			if (!Directory.Exists(directoryPath))
			{
				try
				{
					Directory.CreateDirectory(directoryPath);
				}
				catch
				{
					return;
				}
			}

			List<Connection> connections = new List<Connection>();
			List<Connection> incomingConnections = new List<Connection>();

			JObject configJson = null;
			if (File.Exists(CONFIG_FILE_PATH))
			{
				try
				{
					configJson = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
					if (configJson["ndi"] != null && configJson["ndi"]["networks"] != null && configJson["ndi"]["networks"]["apps"] != null)
					{
						// A missing or non-integer apps_version is treated as 0, which discards
						// every stored entry.
						int appsVersion = 0;
						if (configJson["ndi"]["networks"]["apps_version"] != null)
						{
							try
							{
								appsVersion = configJson["ndi"]["networks"]["apps_version"].Value<int>();
							}
							catch
							{
								appsVersion = 0;
							}
						}
						if (appsVersion >= 2)
						{
							var apps = configJson["ndi"]["networks"]["apps"].Children();
							foreach (var app in apps)
							{
								try
								{
									var tempcon = JsonConvert.DeserializeObject<Connection>(app.ToString());

									if (tempcon.IsIncoming)
									{
										incomingConnections.Add(tempcon);
									}
									else
									{
										connections.Add(tempcon);
									}
								}
								catch
								{
								}
							}
						}
					}
				}
				catch
				{
					return;
				}
			}

			if (configJson == null)
			{
				configJson = new JObject();
			}

			if (configJson["ndi"] == null)
			{
				configJson["ndi"] = new JObject();
			}
			if (configJson["ndi"]["networks"] == null)
			{
				configJson["ndi"]["networks"] = new JObject();
			}
			if (configJson["ndi"]["networks"]["apps"] != null)
			{
				configJson["ndi"]["networks"]["apps"].Parent.Remove();
			}


			// Defaults are named "Remote Connection 1" to "Remote Connection 8"; only the one
			// created while the list is empty starts enabled. Any extras are removed from the end.
			while (connections.Count < NUM_CONNECTIONS)
			{
				connections.Add(new Connection{ Enabled = connections.Count == 0, Name = String.Format("Remote Connection {0}", connections.Count + 1), Uuid = System.Guid.NewGuid().ToString()});
			}
			while(connections.Count > NUM_CONNECTIONS)
			{
				connections.Remove(connections.Last());
			}

			// Outgoing tokens are blanked, while incoming tokens are kept because
			// AddIncomingConnection matches on them.
			foreach (Connection con in connections)
			{
				con.Token = String.Empty;
				con.UpdateExeArgs();
			}
			foreach (Connection con in incomingConnections)
			{
				con.UpdateExeArgs();
			}

			var allConnections = connections.ToList();
			allConnections.AddRange(incomingConnections.ToList());

			// Removing and re-adding apps_version places it directly before apps in the written
			// file.
			if (configJson["ndi"]["networks"]["apps_version"] != null)
			{
				configJson["ndi"]["networks"]["apps_version"].Parent.Remove();
			}
			((JObject)configJson["ndi"]["networks"]).Add(new JProperty("apps_version", CONFIG_VERSION));
			((JObject)configJson["ndi"]["networks"]).Add(new JProperty("apps", JArray.FromObject(allConnections)));

			try
			{
				File.WriteAllText(CONFIG_FILE_PATH, JsonConvert.SerializeObject(configJson, Formatting.Indented));
			}
			catch
			{}
		}

		/// <summary>
		/// Appends the switcher's handle as /parent when hosted. For /share commands it adds or
		/// strips /notification to match showNotification. It starts the helper without a window
		/// and returns null if the start throws.
		/// </summary>
		public static Process ExecuteWebRtcCommand(string args, bool showNotification=false)
		{
			// IS_HOSTED mirrors IsHosted because a static method cannot read the dependency
			// property.
			if (App.SWITCHER_HWND != IntPtr.Zero && IS_HOSTED)
			{
				args += $" /parent={App.SWITCHER_HWND}";
			}

			if (args != null && args.ToLower().Contains("/share"))
			{
				if (!showNotification && args.ToLower().Contains("/notification"))
				{
					args = args.Replace("/notification", "");
				}
				else if (showNotification && !args.ToLower().Contains("/notification"))
				{
					args += " /notification";
				}
			}

			ProcessStartInfo startInfo = new ProcessStartInfo()
			{
				CreateNoWindow = true,
				UseShellExecute = false,
				FileName = WEBRTC_EXE_PATH,
				Arguments = args,
			};

			try
			{
				return Process.Start(startInfo);
			}
			catch
			{}

			return null;
		}

		#region Members

		/// <summary>
		/// Set before every programmatic Close so the Deactivated handler does not call Close a
		/// second time.
		/// </summary>
		bool _isClosing;
		/// <summary>
		/// Holds the TokenKey registry value as last read, or null if it could not be read.
		/// </summary>
		string _tokenKey;

		#region Life Cycle

		#region Win32 Stuff

		//Stuff for activating our window when called via the Launcher/Switcher app
		[DllImport("User32.dll")]
		static extern int SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// Kept so MainWindowClosing can remove the same hook that OnLoaded added.
		/// </summary>
		private System.Windows.Interop.HwndSourceHook m_hwndSourceHook;

		[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
		static extern uint RegisterWindowMessage(string lpString);
		/// <summary>
		/// RegisterWindowMessage returns the same id system-wide for the same string, so another
		/// process can send this message to toggle the QR code.
		/// </summary>
		static uint RemoteQrCodeStateChangeMessage = RegisterWindowMessage("NTK.RemoteQrCode.Message");

		#endregion


		public bool ShowQrCode
		{
			get { return (bool) GetValue(ShowQrCodeProperty); }
			set { SetValue(ShowQrCodeProperty, value); }
		}
		public bool IsTurnEnabled
		{
			get { return (bool) GetValue(IsTurnEnabledProperty); }
			set { SetValue(IsTurnEnabledProperty, value); }
		}
		public string TurnUrl
		{
			get { return (string) GetValue(TurnUrlProperty); }
			set { SetValue(TurnUrlProperty, value); }
		}
		public int TurnPort
		{
			get { return (int) GetValue(TurnPortProperty); }
			set { SetValue(TurnPortProperty, value); }
		}
		public string TurnUser
		{
			get { return (string) GetValue(TurnUserProperty); }
			set { SetValue(TurnUserProperty, value); }
		}
		public string TurnPassword
		{
			get { return (string) GetValue(TurnPasswordProperty); }
			set { SetValue(TurnPasswordProperty, value); }
		}
		public bool RequiresTurnAuth
		{
			get { return (bool) GetValue(RequiresTurnAuthProperty); }
			set { SetValue(RequiresTurnAuthProperty, value); }
		}
		/// <summary>
		/// XAML bindings call SetValue directly, so the TalkbackToggleEnabled update in this setter
		/// runs only when code assigns the CLR property.
		/// </summary>
		public string Talkback
		{
			get { return (string) GetValue(TalkbackProperty); }
			set { SetValue(TalkbackProperty, value);
				TalkbackToggleEnabled = !String.IsNullOrEmpty(value) && value.ToLower() != "none";
			}
		}
		public bool TalkbackEnabled
		{
			get { return (bool) GetValue(TalkbackEnabledProperty); }
			set { SetValue(TalkbackEnabledProperty, value); }
		}
		public bool TalkbackToggleEnabled
		{
			get { return (bool) GetValue(TalkbackToggleEnabledProperty); }
			set { SetValue(TalkbackToggleEnabledProperty, value); }
		}

		/// <summary>
		/// Also updates the static IS_HOSTED, again only when the CLR property is assigned.
		/// </summary>
		public bool IsHosted
		{
			get { return (bool) GetValue(IsHostedProperty); }
			set { IS_HOSTED = value; SetValue(IsHostedProperty, value); }
		}

		/// <summary>
		/// Outgoing connections; EnsureNumConnections keeps this at eight entries.
		/// </summary>
		public ObservableCollection<Connection> MyConnections
		{
			get {	return _myConnections; }
		}

		public ObservableCollection<Connection> IncomingConnections
		{
			get
			{
				return _incomingConnections;
			}
		}

		/// <summary>
		/// Native window handle set as this window's owner; zero means none.
		/// </summary>
		public IntPtr ParentPointer { get; set; } = IntPtr.Zero;

		public static readonly DependencyProperty ShowQrCodeProperty = DependencyProperty.Register("ShowQrCode", typeof (bool), typeof (MainWindow),
			new PropertyMetadata(false));

		public static readonly DependencyProperty IsTurnEnabledProperty = DependencyProperty.Register("IsTurnEnabled", typeof (bool), typeof (MainWindow),
			new PropertyMetadata(false));
		public static readonly DependencyProperty TurnUrlProperty = DependencyProperty.Register("TurnUrl", typeof (string), typeof (MainWindow),
			new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty TurnPortProperty = DependencyProperty.Register("TurnPort", typeof (int), typeof (MainWindow),
			new PropertyMetadata(DEFAULT_TURN_PORT));
		public static readonly DependencyProperty TurnUserProperty = DependencyProperty.Register("TurnUser", typeof (string), typeof (MainWindow),
			new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty TurnPasswordProperty = DependencyProperty.Register("TurnPassword", typeof (string),
			typeof (MainWindow), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty RequiresTurnAuthProperty = DependencyProperty.Register("RequiresTurnAuth", typeof (bool),
			typeof (MainWindow), new PropertyMetadata(true));
		public static readonly DependencyProperty TalkbackProperty = DependencyProperty.Register("Talkback", typeof (string), typeof (MainWindow),
			new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty TalkbackEnabledProperty = DependencyProperty.Register("TalkbackEnabled", typeof (bool),
			typeof (MainWindow), new PropertyMetadata(false));
		public static readonly DependencyProperty TalkbackToggleEnabledProperty = DependencyProperty.Register("TalkbackToggleEnabled", typeof (bool),
			typeof (MainWindow), new PropertyMetadata(false));
		/// <summary>
		/// Controls whether local audio input devices are offered as talkback sources and matched
		/// on restore.
		/// </summary>
		private bool _showLocalAudioInputDevicesInTalkback = true;
		AudioDeviceEnumerator _audioDeviceEnumerator;

		private static bool IS_HOSTED = false;
		public static readonly DependencyProperty IsHostedProperty = DependencyProperty.Register(nameof(IsHosted), typeof (bool), typeof (MainWindow),
			new PropertyMetadata(false));

		/// <summary>
		/// KEY is the entropy for unprotecting connection arguments in PrepArgs; TURNKEY is the
		/// entropy for the TURN fields in EncodeTurn and DecodeTurn.
		/// </summary>
		public const int NDI_API_VERSION = 2;
		public const string KEY = "YOUR_ARGS_ENTROPY_KEY";
		public const string TURNKEY = "YOUR_TURN_ENTROPY_KEY";
		public const int DEFAULT_TURN_PORT = 3478;

		private const int CONFIG_VERSION = 2;
		private readonly ObservableCollection<Connection> _myConnections = new ObservableCollection<Connection>();
		private readonly ObservableCollection<Connection> _incomingConnections = new ObservableCollection<Connection>();
		/// <summary>
		/// The file lives under the all-users profile, so every account on the machine shares it.
		/// </summary>
		private static readonly string CONFIG_FILE_PATH = Environment.GetEnvironmentVariable("AllUsersProfile") + "\\NDI\\ndi-config.v1.json";
		private static readonly string STUDIO_MONITOR_PATH = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..\\Studio Monitor\\Application.Network.StudioMonitor.x64.exe");
		private static readonly string HELP_EXE_PATH = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..\\NDI Launcher.exe");
		/// <summary>
		/// The lock guards _revokingConnections so overlapping revoke requests run only once.
		/// </summary>
		private readonly object _revokingConnectionsLock = new object();

		private bool _revokingConnections;
		private SettingsDialog sd;
		/// <summary>
		/// Handle for the 250 ms source auto refresh; it is disposed once a talkback item is chosen
		/// or the window closes.
		/// </summary>
		private IDisposable _autoRefreshTalkbackSources;

		private const int NUM_CONNECTIONS = 8;
		/// <summary>
		/// True once the saved talkback has been matched, a new item has been chosen, or no
		/// talkback was configured.
		/// </summary>
		private bool _restoredTalkbackSource;

		private const string HKLM_NDI_KEY = "HKEY_LOCAL_MACHINE\\Software\\NDI";
		private const string HKCU_WEBRTC_KEY = "HKEY_CURRENT_USER\\Software\\NDI\\WebRTC";

		/// <summary>
		/// Update config json w/ all current connections
		/// </summary>
		public void UpdateConfigJson()
		{
			// Runs first so every connection carries the current TURN and talkback values and
			// fresh arguments before it is serialized.
			EnsureNumConnections();

			var directoryPath = Path.GetDirectoryName(CONFIG_FILE_PATH);

			if (!Directory.Exists(directoryPath))
			{
				try
				{
					Directory.CreateDirectory(directoryPath);
				}
				catch
				{
					return;
				}
			}

			JObject configJson;
			if (File.Exists(CONFIG_FILE_PATH))
			{
				try
				{
					configJson = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
				}
				catch
				{
					// A corrupt file is left untouched rather than being replaced.
					return;
				}
			}
			else
			{
				configJson = new JObject();
			}

			if (configJson["ndi"] == null)
			{
				configJson["ndi"] = new JObject();
			}
			if (configJson["ndi"]["networks"] == null)
			{
				configJson["ndi"]["networks"] = new JObject();
			}
			// Only the apps key is replaced; every other key already in the file is kept.
			if (configJson["ndi"]["networks"]["apps"] != null)
			{
				configJson["ndi"]["networks"]["apps"].Parent.Remove();
			}

			// Outgoing connections are written first, then incoming ones.
			List<Connection> allConnections = _myConnections.ToList();

			if (_incomingConnections.Count > 0)
			{
				allConnections.AddRange(_incomingConnections.ToList());
			}

			configJson["ndi"]["networks"]["apps_version"] = CONFIG_VERSION;
			((JObject)configJson["ndi"]["networks"]).Add(new JProperty("apps",JArray.FromObject(allConnections)));
			try
			{
				File.WriteAllText(CONFIG_FILE_PATH, JsonConvert.SerializeObject(configJson, Formatting.Indented));
			}
			catch
			{}
		}

		/// <summary>
		/// Load current connections from config json.
		/// </summary>
		void LoadConfigJson(bool incomingOnly = false)
		{
			// The constructor calls this with false while both collections are still empty.
			// BringToForeground passes true, which reloads only the incoming connections and
			// leaves outgoing ones in memory.
			if (incomingOnly)
			{
				IncomingConnections.Clear();
			}

			if (File.Exists(CONFIG_FILE_PATH))
			{
				try
				{
					JObject configJson = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
					if (configJson["ndi"] != null && configJson["ndi"]["networks"] != null && configJson["ndi"]["networks"]["apps"] != null)
					{
						var apps = configJson["ndi"]["networks"]["apps"].Children();
						foreach (var app in apps)
						{
							try
							{
								var con = JsonConvert.DeserializeObject<Connection>(app.ToString());

								if (con.IsIncoming)
								{
									IncomingConnections.Add(con);
								}
								else if (!incomingOnly)
								{
									MyConnections.Add(con);
								}
							}
							catch
							{}
						}
					}
				}
				catch
				{}
			}

			// EnsureNumConnections writes the same TURN and talkback values onto every connection,
			// so the first outgoing one represents them all.
			if (MyConnections.Count() > 0)
			{
				var tempcon = MyConnections.First();
				IsTurnEnabled = tempcon.IsTurn;
				TurnPort = tempcon.TurnPort;
				// DecodeTurn returns an empty string for missing or undecodable values, so the
				// settings show blank fields instead of failing.
				TurnUrl = DecodeTurn(tempcon.TurnUrl);
				TurnUser = DecodeTurn(tempcon.TurnUserName);
				TurnPassword = DecodeTurn(tempcon.TurnPassword);
				RequiresTurnAuth = tempcon.TurnAuthentication;

				Talkback = tempcon.Talkback;
				TalkbackEnabled = tempcon.TalkbackEnabled && !String.IsNullOrEmpty(tempcon.Talkback) && tempcon.Talkback.ToLower() != "none";
				}
			else
			{
				IsTurnEnabled = false;
				TurnPort = DEFAULT_TURN_PORT;
				TurnUrl = string.Empty;
				TurnUser = string.Empty;
				TurnPassword = string.Empty;
				RequiresTurnAuth = true;

				Talkback = "None";
				TalkbackEnabled = false;
			}
		}

		#endregion

		#region Event Handlers

		#region Window Management
		private void IncomingConnections_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			// The hint is shown only while there are no incoming connections.
			NDIRemoteTVHintGrid.Visibility = IncomingConnections.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
		}
		public void TheWindow_Deactivated(object sender, EventArgs e)
		{
			// In hosted mode, losing focus closes the window, except while the settings dialog is
			// open or a close is already under way.
			if (IsHosted)
			{
				if (sd == null && !_isClosing)
				{
					_isClosing = true;
					Close();
				}
			}
		}

		private void TurnServerSettingsToggleButton_Click(object sender, RoutedEventArgs e)
		{
			// sd stays non-null while the modal dialog runs, so the deactivation it causes does
			// not close this window.
			sd = new SettingsDialog() {WindowStartupLocation = WindowStartupLocation.CenterOwner, Owner = this};
			sd.ShowDialog();
			sd = null;
		}

		private void TitleBarHeaderRectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			DragMove();
		}

		private void OnWindowMinimizeClicked(object sender, RoutedEventArgs e)
		{
			if (WindowState == WindowState.Normal)
			{
				WindowState = WindowState.Minimized;
			}
		}

		public void OnWindowMaximizeClicked(object sender, RoutedEventArgs e)
		{
			if (WindowState == WindowState.Normal)
			{
				WindowState = WindowState.Maximized;
				WindowMaxToggleButton.IsChecked = true;
			}
			else
			{
				WindowState = WindowState.Normal;
				WindowMaxToggleButton.IsChecked = false;
			}
		}

		private void OnWindowCloseClicked(object sender, RoutedEventArgs e)
		{
			_isClosing = true;
			Close();
		}

		private void OnMainWindowMouseDown(object sender, MouseButtonEventArgs e)
		{
			Keyboard.ClearFocus();
		}

		private void OnHelpButtonClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				ProcessStartInfo startInfo = new ProcessStartInfo()
				{
					CreateNoWindow = false,
					UseShellExecute = false,
					FileName = HELP_EXE_PATH,
					Arguments = (string) "/NDIRemoteLearnButton",
				};
				Process.Start(startInfo);
			}
			catch
			{}
		}

		private void OnQrLabelMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			// The label flips the flag itself and then reuses the button handler to persist it.
			ShowQrCode = !ShowQrCode;
			OnShowQrClicked(sender, new RoutedEventArgs());
		}

		private void OnShowQrClicked(object sender, RoutedEventArgs e)
		{
			try
			{
				// Inverse of the constructor's reading: showing the QR code stores "none", hiding
				// it stores "default".
				var value = ShowQrCode ? "none" : "default";
				Registry.SetValue(HKCU_WEBRTC_KEY, "Output Display", value);
			}
			catch
			{}
		}

		private void MyConnectionsRevokeAllConnectionsButton_Clicked(object sender, RoutedEventArgs e)
		{
			RevokeMyConnections();
		}
		private void IncomingConnectionsDisconnectAllButton_Clicked(object sender, RoutedEventArgs e)
		{
			// Every incoming connection is shut down, the list is cleared and the file is
			// rewritten without them.
			foreach (Connection con in IncomingConnections)
			{
				ShutdownConnection(con);
			}
			IncomingConnections.Clear();
			UpdateConfigJson();
		}

		private void OnEnableClicked(object sender, RoutedEventArgs e)
		{
			if (!(sender is Control s))
			{
				return;
			}
			var con = s.DataContext as Connection;

			if (con == null)
			{
				return;
			}

			// con.Enabled is read as the state just set by the control; the connection is opened
			// or shut down to match before the file is rewritten.
			if (con.Enabled)
			{
				OpenConnection(con);
			}
			else
			{
				ShutdownConnection(con);
			}

			UpdateConfigJson();

			// After persisting, an open command is issued again for every other enabled connection
			// in both lists.
			foreach (Connection item in MyConnections)
			{
				if (item == con)
				{
					continue;
				}
				if (item.Enabled)
				{
					OpenConnection(item);
				}
			}
			foreach (Connection item in IncomingConnections)
			{
				if (item == con)
				{
					continue;
				}
				if (item.Enabled)
				{
					OpenConnection(item);
				}
			}
		}

		#region Incoming Connections
		private void OnRemoveIncomingConnectionClicked(object sender, RoutedEventArgs e)
		{
			if (!(sender is Control s))
			{
				return;
			}
			var con = s.DataContext as Connection;

			if (con == null)
			{
				return;
			}
			ShutdownConnection(con);
			IncomingConnections.Remove(con);
			UpdateConfigJson();
		}
		#endregion

		private void OnOpenInMonitorClicked(object sender, RoutedEventArgs e)
		{
			if (!(sender is Control s))
			{
				return;
			}
			var con = s.DataContext as Connection;

			if (con == null)
			{
				return;
			}

			// The argument is one quoted string "<machine> (<connection name>)" with inner quotes
			// escaped; machine "PC1" and name "Cam 1" give "PC1 (Cam 1)".
			ProcessStartInfo startInfo = new ProcessStartInfo()
			{
				CreateNoWindow = false,
				UseShellExecute = false,
				FileName = STUDIO_MONITOR_PATH,
				Arguments = string.Format("\"{0} ({1})\"", FindMachineName(), con.Name?.Replace("\"", "\\\"")),
			};
			try
			{
				Process.Start(startInfo);
			}
			catch
			{}
		}

		private void OnShareClicked(object sender, RoutedEventArgs e)
		{
			if (!(sender is Control s))
			{
				return;
			}
			var con = s.DataContext as Connection;

			if (con == null)
			{
				return;
			}

			// Sharing a disabled connection enables it and persists that first.
			if (!con.Enabled)
			{
				con.Enabled = true;
				UpdateConfigJson();
			}

			con.UpdateExeArgs();
			var proc = ShowShareDialog(con);

			// In hosted mode, waits up to 2.5 seconds for the helper to become idle before closing
			// this window.
			if (IsHosted)
			{
				proc?.WaitForInputIdle(2500);
				_isClosing = true;
				Close();
			}
		}

		public void OnRenameClicked(object sender, MouseButtonEventArgs e)
		{
			var x = (FrameworkElement)sender;
			if (x == null)
			{
				return;
			}
			var con = x.DataContext as Connection;
			if (con == null)
			{
				return;
			}
			// The container is null when the list has not generated it, for example while
			// virtualized, and the rename is then abandoned.
			ListBoxItem connectionListBoxItem = null;
			if (con.IsIncoming)
			{
				var itemIndex = IncomingConnectionsListBox.Items.IndexOf(con);
				if (itemIndex > -1)
				{
					connectionListBoxItem = (ListBoxItem)IncomingConnectionsListBox.ItemContainerGenerator.ContainerFromIndex(itemIndex);
				}
			}
			else
			{
				var itemIndex = MyConnectionsListBox.Items.IndexOf(con);
				if (itemIndex > -1)
				{
					connectionListBoxItem = (ListBoxItem)MyConnectionsListBox.ItemContainerGenerator.ContainerFromIndex(itemIndex);
				}
			}
			if (connectionListBoxItem == null)
			{
				return;
			}

			var presenter = WpfUtilities.FindVisualChild<ContentPresenter>(connectionListBoxItem);
			if (presenter == null)
			{
				return;
			}

			var dataTemplate = presenter.ContentTemplate;
			if (dataTemplate == null)
			{
				return;
			}
			// The rename box comes from the item's data template; it is found by the name given in
			// that template.
			var nameTextBox = (ClickAwayTextBox)dataTemplate.FindName("TheTextEntryBox", presenter);

			if (nameTextBox == null)
			{
				return;
			}

			nameTextBox.Text = con.Name;
			nameTextBox.WasTextChanged = false;
			// Unsubscribed in OnTextEntryFinishedEditing, so handlers do not stack up across
			// renames.
			nameTextBox.FinishedEditing += OnTextEntryFinishedEditing;
			nameTextBox.Visibility = Visibility.Visible;
			nameTextBox.Focus();
			Keyboard.Focus(nameTextBox);
		}

		public void OnTextEntryFinishedEditing(object sender, FinishedEditingEventArgs e)
		{
			var t = (ClickAwayTextBox)sender;
			if (t == null)
			{
				return;
			}

			// The box is always hidden and unsubscribed, even when the text did not change and
			// nothing is saved.
			t.Visibility = Visibility.Collapsed;
			t.FinishedEditing -= OnTextEntryFinishedEditing;
			if (!t.WasTextChanged)
			{
				return;
			}

			var con = t.DataContext as Connection;
			if (con == null)
			{
				return;
			}
			con.Name = t.Text;
			// A clashing name gets a numeric suffix before the connection is reopened and saved.
			EnsureUniqueName(con);

			if (con.Enabled)
			{
				OpenConnection(con);
			}

			UpdateConfigJson();
		}

		private void CopyNDITVLinkToClipboard_Click(object sender, RoutedEventArgs e)
		{
			Clipboard.SetDataObject("https://remote.ndi.tv/");
		}

		private void OnNDISourceControlSelectorOpened(object sender, EventArgs e)
		{
			if (!_showLocalAudioInputDevicesInTalkback)
				return;
			
			if (_audioDeviceEnumerator == null)
				_audioDeviceEnumerator = new AudioDeviceEnumerator();
			
			NDISourceControlSelector.SetLocalItems(_audioDeviceEnumerator.GetAudioInputDevices()?.Cast<object>());
		}
		#endregion
		private void TalkbackToggleClicked(object sender, RoutedEventArgs e)
		{
			// Every connection's arguments are rebuilt with the talkback source and 1 or 0 for
			// enabled.
			foreach (Connection con in MyConnections)
			{
				con.UpdateExeArgs(Talkback, TalkbackEnabled ? 1 : 0);
			}
			foreach (Connection con in IncomingConnections)
			{
				con.UpdateExeArgs(Talkback, TalkbackEnabled ? 1 : 0);
			}

			// Only one command is issued: for the first enabled outgoing connection or, if none is
			// enabled, the first enabled incoming one.
			if (MyConnections.Any(connectionToCheck => connectionToCheck.Enabled))
			{
				ExecuteWebRtcCommand(PrepArgs(MyConnections.First(connectionToCheck => connectionToCheck.Enabled).Args));
			}
			else if(IncomingConnections.Any(connectionToCheck => connectionToCheck.Enabled))
			{
				ExecuteWebRtcCommand(PrepArgs(IncomingConnections.First(connectionToCheck => connectionToCheck.Enabled).Args));
			}
			UpdateConfigJson();
		}
		private void EnsureNumConnections()
		{
			// Unlike InitializeConfig, padding here creates every new connection disabled.
			while (MyConnections.Count < NUM_CONNECTIONS)
			{
				MyConnections.Add(new Connection {Enabled = false, Name = String.Format("Remote Connection {0}", MyConnections.Count + 1), Uuid = System.Guid.NewGuid().ToString()});
			}
			while(MyConnections.Count > NUM_CONNECTIONS)
			{
				MyConnections.Remove(MyConnections.Last());
			}

			// Each TURN value is encoded once and the same result is stored on every connection.
			var urlStr = EncodeTurn(TurnUrl);
			var userNameStr = EncodeTurn(TurnUser);
			var passwordStr = EncodeTurn(TurnPassword);

			foreach (Connection con in MyConnections)
			{
				// Outgoing tokens are cleared on every save, while incoming connections keep
				// theirs.
				con.Token = String.Empty;
				con.TurnUrl = urlStr;
				con.TurnUserName = userNameStr;
				con.TurnPassword = passwordStr;
				con.TurnPort = TurnPort;
				con.IsTurn = IsTurnEnabled;
				con.TurnAuthentication = RequiresTurnAuth;
				con.Talkback = Talkback;
				// TalkbackEnabled is stored only when a real source other than "none" is named.
				con.TalkbackEnabled = TalkbackEnabled && !String.IsNullOrEmpty(Talkback) && Talkback.ToLower() != "none";
				con.UpdateExeArgs();
			}
			foreach (Connection con in IncomingConnections)
			{
				con.TurnUrl = urlStr;
				con.TurnUserName = userNameStr;
				con.TurnPassword = passwordStr;
				con.TurnPort = TurnPort;
				con.IsTurn = IsTurnEnabled;
				con.TurnAuthentication = RequiresTurnAuth;
				con.Talkback = Talkback;
				con.TalkbackEnabled = TalkbackEnabled && !String.IsNullOrEmpty(Talkback) && Talkback.ToLower() != "none";
				con.UpdateExeArgs();
			}
		}
		#endregion HandlerS

		private Process ShowShareDialog(Connection con)
		{
			if (con == null || String.IsNullOrEmpty(con.Uuid))
			{
				return null;
			}

			// Adds /share when missing; no notification is requested, so ExecuteWebRtcCommand
			// strips any /notification present.
			string args = PrepArgs(con.Args);
			if (args != null)
			{
				if (!args.ToLower().Contains("/share") )
				{
					args += " /share";
				}
			}

			return ExecuteWebRtcCommand(args);
		}

		public void ShutdownConnection(Connection con)
		{
			if (con == null || String.IsNullOrEmpty(con.Uuid))
			{
				return;
			}
			// Quotes in the name and Uuid are escaped, so a name Cam "A" is passed as alias="Cam
			// \"A\"".
			var shutdownArgs = String.Format("/shutdown /alias=\"{0}\" /serial=\"{1}\"", con.Name?.Replace("\"", "\\\""), con.Uuid.Replace("\"", "\\\""));

			ExecuteWebRtcCommand(shutdownArgs);
		}

		private async void StartConnections()
		{
			// async void, so callers do not wait. Each connection is handed to
			// ControlsHelper.ForEachAsync with the processor count as its limit argument, and the
			// delegate opens only enabled ones.
			await ControlsHelper.ForEachAsync(MyConnections, Environment.ProcessorCount, x =>
			{
				if (!x.Enabled)
				{
					return Task.CompletedTask;
				}
				OpenConnection(x);
				return Task.CompletedTask;
			});
		}

		private async void StartIncomingConnections()
		{
			await ControlsHelper.ForEachAsync(IncomingConnections, Environment.ProcessorCount, x =>
			{
				if (!x.Enabled)
				{
					return Task.CompletedTask;
				}
				OpenConnection(x);
				return Task.CompletedTask;
			});
		}

		/// <summary>
		/// Shuts down enabled outgoing connections, makes a new token key, starts them again and
		/// saves. The flag stays set for 3 seconds afterwards, so repeat requests in that time
		/// return at once.
		/// </summary>
		private async void RevokeMyConnections()
		{
			lock (_revokingConnectionsLock)
			{
				if( _revokingConnections )
				{
					return;
				}
				else
				{
					_revokingConnections = true;
				}
			}

			await ControlsHelper.ForEachAsync(MyConnections, Environment.ProcessorCount, x =>
			{
				if (!x.Enabled)
				{
					return Task.CompletedTask;
				}

				ShutdownConnection(x);
				return Task.CompletedTask;
			});

			GenerateTokenKey();
			StartConnections();

			UpdateConfigJson();

			await Task.Delay(3000);
			lock (_revokingConnectionsLock)
			{
				_revokingConnections = false;
			}
		}

		/// <summary>
		/// Sixty-four random non-zero bytes encode to an 88-character base64 string ending in "==".
		/// If the registry write fails, _tokenKey keeps its previous value; otherwise it is re-read
		/// from the registry.
		/// </summary>
		private void GenerateTokenKey()
		{
			RNGCryptoServiceProvider rnd = new RNGCryptoServiceProvider();
			byte[] bytesToken = new byte[64];
			rnd.GetNonZeroBytes(bytesToken);
			string strToken = Convert.ToBase64String(bytesToken);

			try
			{
				Registry.SetValue(HKCU_WEBRTC_KEY, "TokenKey", strToken);
			}
			catch
			{
				return;
			}

			try
			{
				_tokenKey = Registry.GetValue(HKCU_WEBRTC_KEY, "TokenKey", null) as string;
			}
			catch
			{}
		}

		/// <summary>
		/// A blank name is never unique, and a name equal to the connection's own Uuid always
		/// counts as unique. Otherwise the name must not match, case-insensitively, any other
		/// instance in either collection.
		/// </summary>
		private bool IsNameUnique(Connection con)
		{
			if (string.IsNullOrWhiteSpace(con.Name))
			{
				return false;
			}
			if (string.Compare(con.Uuid, con.Name, true) == 0)
			{
				//ALWAYS allow updating name for EXISTING connections.
				return true;
			}

			var sameConnections = _myConnections.Where(x => x != null && x != con && string.Compare(x.Name, con.Name, true) == 0).ToList();
			sameConnections.AddRange(_incomingConnections.Where(x => x != null && x != con && string.Compare(x.Name, con.Name, true) == 0).ToList());
			return sameConnections.Count() == 0;
		}

		private void EnsureUniqueName(Connection con)
		{
			if (string.Compare(con.Uuid, con.Name, true) == 0)
			{
				//ALWAYS allow updating name for EXISTING connections.
				return;
			}

			if (!IsNameUnique(con))
			{
				// Same suffix scheme as AddIncomingConnection. Renaming to "cam" while "Cam"
				// exists gives "cam 2", then "cam 3" if that is taken too. A name made only of
				// digits becomes "Incoming Connection 2", even for an outgoing connection.
				string baseName = con.Name;
				int incrementingValue = 2;

				string lastWord = new string(baseName.ToArray().Reverse().TakeWhile(Char.IsNumber).Reverse().ToArray());
				if (!String.IsNullOrEmpty(lastWord))
				{
					if (lastWord.Length >= baseName.Length)
					{
						baseName = "Incoming Connection";
					}
					else
					{
						if (Int32.TryParse(lastWord, out incrementingValue))
						{
							baseName = baseName.Remove(baseName.Length - lastWord.Length, lastWord.Length);
							baseName = baseName.Trim();
						}
					}
				}

				if (String.IsNullOrEmpty(baseName))
				{
					baseName = "Incoming Connection";
				}

				// The candidate is tested on a separate instance, so the connection's own current
				// name is also treated as taken.
				var nameHolder = new Connection{Uuid = con.Uuid, Name = con.Name};
				nameHolder.Name = String.Format("{0} {1}", baseName, incrementingValue);
				while(!IsNameUnique(nameHolder))
				{
					incrementingValue++;
					nameHolder.Name = String.Format("{0} {1}", baseName, incrementingValue);
				}
				con.Name = nameHolder.Name;
			}
		}

		private void NDISourceControlItemChanged(object sender, object e)
		{
			// A chosen item ends the restore attempt: the source listener and auto refresh are
			// stopped.
			NdiSourceController.SourcesAdded -= OnTalkbackSourceListUpdated;
			if (_autoRefreshTalkbackSources!=null)
			{
				_autoRefreshTalkbackSources.Dispose();
				_autoRefreshTalkbackSources = null;
			}
			if (!_restoredTalkbackSource)
			{
				_restoredTalkbackSource = true;
			}
			if (e is SourceItem fullSourceItem)
			{
				// A source is stored by its full name and a local device as
				// "<name>|audio_input_device", the form the constructor parses back.
				Talkback = !String.IsNullOrEmpty(fullSourceItem?.FullName) ? fullSourceItem.FullName : "None";
			}
			else if (e is AudioInputDevice audioInputDevice)
			{
				Talkback = !String.IsNullOrEmpty(audioInputDevice?.DeviceFriendlyName) ? audioInputDevice.DeviceFriendlyName + "|audio_input_device" : "None";
			}

			// A null item, or an item whose name resolves empty, means "None"; other item types
			// leave Talkback unchanged.
			if (e == null || String.IsNullOrEmpty(Talkback))
			{
				Talkback = "None";
			}

			foreach (Connection con in MyConnections)
			{
				con.UpdateExeArgs(Talkback, TalkbackEnabled ? 1 : 0);
			}
			foreach (Connection con in IncomingConnections)
			{
				con.UpdateExeArgs(Talkback, TalkbackEnabled ? 1 : 0);
			}

			if (TalkbackEnabled)
			{
				// When talkback is on, one command for the first enabled outgoing connection, or
				// else the first enabled incoming one, carries the change.
				if (MyConnections.Any(connectionToCheck => connectionToCheck.Enabled))
				{
					ExecuteWebRtcCommand(PrepArgs(MyConnections.First(connectionToCheck => connectionToCheck.Enabled).Args));
				}
				else if(IncomingConnections.Any(connectionToCheck => connectionToCheck.Enabled))
				{
					ExecuteWebRtcCommand(PrepArgs(IncomingConnections.First(connectionToCheck => connectionToCheck.Enabled).Args));
				}
			}

			// Choosing "None" switches talkback off only after the arguments and launch above have
			// been processed.
			if (TalkbackEnabled && Talkback.ToLower() == "none")
			{
				TalkbackEnabled = false;
			}

			// Persisting runs EnsureNumConnections, which rebuilds every connection's arguments
			// again from the current properties.
			UpdateConfigJson();
		}

		/// <summary>
		/// Base64-decodes the arguments, unprotects them with machine-scope DPAPI and KEY as
		/// entropy, decodes UTF-8 and trims trailing NULs. Any failure, including null input or a
		/// wrong key, yields an empty string.
		/// </summary>
		private static string PrepArgs(string args)
		{
			try
			{
				byte[] secretBytes = new byte[System.Text.Encoding.UTF8.GetByteCount(KEY)];
				System.Text.Encoding.UTF8.GetBytes(KEY, 0, KEY.Length, secretBytes, 0);

				var wrappedBytes = Convert.FromBase64String(args);
				var unwrapped = ProtectedData.Unprotect(wrappedBytes, secretBytes, DataProtectionScope.LocalMachine);
				return System.Text.Encoding.UTF8.GetString(unwrapped).TrimEnd('\0');
			}
			catch
			{
				return String.Empty;
			}
		}

		/// <summary>
		/// Machine scope ties the protected value to this machine rather than to one user, so
		/// another account on the same machine can decode it, but another machine cannot.
		/// </summary>
		public static string EncodeTurn(string turn)
		{
			if (string.IsNullOrEmpty(turn))
			{
				return string.Empty;
			}
			byte[] secretBytes = new byte[System.Text.Encoding.UTF8.GetByteCount(TURNKEY)];
			System.Text.Encoding.UTF8.GetBytes(TURNKEY, 0, TURNKEY.Length, secretBytes, 0);

			byte[] unwrapped = new byte[System.Text.Encoding.UTF8.GetByteCount(turn)];
			System.Text.Encoding.UTF8.GetBytes(turn, 0, turn.Length, unwrapped, 0);
			return Convert.ToBase64String(ProtectedData.Protect(unwrapped, secretBytes, DataProtectionScope.LocalMachine));
		}

		/// <summary>
		/// Mirrors EncodeTurn; empty or undecodable input gives an empty string.
		/// </summary>
		private static string DecodeTurn(string turn)
		{
			if (string.IsNullOrEmpty(turn))
			{
				return string.Empty;
			}
			try
			{
				byte[] secretBytes = new byte[System.Text.Encoding.UTF8.GetByteCount(TURNKEY)];
				System.Text.Encoding.UTF8.GetBytes(TURNKEY, 0, TURNKEY.Length, secretBytes, 0);

				var wrappedBytes = Convert.FromBase64String(turn);
				var unwrapped = ProtectedData.Unprotect(wrappedBytes, secretBytes, DataProtectionScope.LocalMachine);
				return System.Text.Encoding.UTF8.GetString(unwrapped).TrimEnd('\0');
			}
			catch
			{
				return string.Empty;
			}
		}

		/// <summary>
		/// Find NDI machine name
		/// </summary>
		/// <returns>Windows machine name if NDI machine name lookup fails.</returns>
		private string FindMachineName()
		{
			// Lookup order is the MachineName registry value, then the machinename field under ndi
			// in the config file, then the DNS host name.
			string machineName;
			try
			{
				machineName = Registry.GetValue(HKLM_NDI_KEY, "MachineName", null) as string;
			}
			catch
			{
				machineName = string.Empty;
			}

			if (string.IsNullOrEmpty(machineName))
			{
				try
				{
					JObject configJson = JObject.Parse(File.ReadAllText(CONFIG_FILE_PATH));
					if (configJson["ndi"] != null && configJson["ndi"]["machinename"] != null)
					{
						machineName = configJson["ndi"]["machinename"].ToString();
					}
				}
				catch
				{
					machineName = string.Empty;
				}
			}

			if (string.IsNullOrEmpty(machineName))
			{
				machineName = Dns.GetHostName();
			}

			return machineName;
		}

		#region TalkBack Source Restore Timeouts

		private void OnTalkbackSourceListUpdated(object sender, List<SourceItem> newItems)
		{
			// Runs the match on the window's thread, which owns the selector; return only leaves
			// the lambda after the first source whose full name equals Talkback.
			Dispatcher.Invoke(() =>
			{
				foreach (var source in newItems)
				{
					if (source.FullName == Talkback)
					{
						NDISourceControlSelector.SelectedItem = source;
						return;
					}
				}
			});
		}

		#endregion TalkBack Source Restore Timeouts

		private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
		{
			// wParam 1 shows the QR code and 0 hides it; other values are ignored. handled is left
			// false, so the message still reaches other handlers.
			if( msg == RemoteQrCodeStateChangeMessage )
			{
				if( (int)wParam == 1 && !ShowQrCode )
				{
					ShowQrCode = true;
				}
				else if( (int)wParam == 0 && ShowQrCode )
				{
					ShowQrCode = false;
				}
			}

			return IntPtr.Zero;
		}

		/// <summary>
		/// Releases the auto refresh, the device enumerator and the message hook that OnLoaded
		/// installed.
		/// </summary>
		private void MainWindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (_autoRefreshTalkbackSources!=null)
			{
				_autoRefreshTalkbackSources.Dispose();
			}

			if(_audioDeviceEnumerator!=null)
				_audioDeviceEnumerator.Dispose();
			
			var sourceHwnd = new WindowInteropHelper(this).Handle;
			if (sourceHwnd!= IntPtr.Zero)
			{
				var hWndSource = System.Windows.Interop.HwndSource.FromHwnd(sourceHwnd);
				if (m_hwndSourceHook!=null && hWndSource!=null)
				{
					hWndSource.RemoveHook(m_hwndSourceHook);
				}
			}
		}

		/// <summary>
		/// Convert multi-byte utf8 to string.
		/// </summary>
		/// <param name="nativeUtf8">Native utf8</param>
		/// <param name="length">Length of native utf8</param>
		/// <returns>native utf8 converted to string.</returns>
		private static string Utf8ToString(IntPtr nativeUtf8, uint? length = null)
		{
			uint len = 0;
			if (length != null)
			{
				len = length.Value;
			}
			else
			{
				while (Marshal.ReadByte(nativeUtf8, (int)len) != 0)
				{
					len++;
				}
			}

			byte[] buffer = new byte[len];
			Marshal.Copy(nativeUtf8, buffer, 0, buffer.Length);
			return System.Text.Encoding.UTF8.GetString(buffer);
		}

		private void OnLoaded(object sender, RoutedEventArgs e)
		{
			// The window handle exists only once the window has loaded, so the message hook is
			// installed here and kept for removal on close.
			var source = System.Windows.Interop.HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
			m_hwndSourceHook = new System.Windows.Interop.HwndSourceHook(WndProc);
			source?.AddHook(m_hwndSourceHook);
		}

		#endregion
	}
}
