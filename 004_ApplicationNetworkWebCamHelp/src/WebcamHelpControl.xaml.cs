/*
 * Hosts a WebView2 page inside the application's main window and links it to the desktop. Page
 * messages arrive as JSON in HandleMessage and go to handlers that open files and links, start
 * apps, edit the shared group config file, switch the screensaver and store registration data. The
 * constructor reads registration state from the registry and settings. InitCoreWebView2 then maps
 * a virtual host onto the program folder, and CheckRegistration picks between the registration
 * form and the main page. Each DOMContentLoaded resets m_readySignalHandled, so ReadySignalHandler
 * pushes the initial state to the page once per load. Autorun choices stay in fields until
 * OnClosing saves them, and registration data is resent over HTTP until a GET succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Application_Network_WebCamHelp
{
    public partial class WebcamHelpControl : UserControl
    {
        /// <summary>
        /// Static, so it is shared by every instance; once true, RegistrationResubmit returns at
        /// once and CheckRegistration goes straight to the main page.
        /// </summary>
        public static bool SubmittedRegForm { get; set; } = false;
        /// <summary>
        /// Per-user registry path holding LastBuild, which LoadTheMainWebPage compares against
        /// GetBuildNumber to decide whether this counts as a first launch.
        /// </summary>
        private const string SHOW_CHOICE_SCREEN = "SOFTWARE\\NDI\\ShowChoiceScreen";
        private const int PROCESS_DELAY = 5000;
        /// <summary>
        /// Base address for the GET submission; RegistrationResubmit appends the first line of the
        /// registration data to it as is, so that line must carry its own query text.
        /// </summary>
        public static string RegFormURL { get; set; } = "https://forms.example/l/FORM_ID";

        /// <summary>
        /// Receives the second line of the registration data as a POST body; the result of that
        /// POST never affects whether registration counts as submitted.
        /// </summary>
        public static string RegFormURLDoom { get; set; } = "https://leads-api.example/ndileads/save-ndiformleads";

        /// <summary>
        /// Refreshed from the WebView control on every DOMContentLoaded.
        /// </summary>
        public static IntPtr BrowserHandle { get; set; }

        /// <summary>
        /// Brings the window to the foreground first, then makes it topmost; IgnoreMove and
        /// IgnoreResize keep its position and size, so the zeros passed for them are not used.
        /// </summary>
        public static void SetWindowTopmost(IntPtr windowHwnd)
        {
            WIN_API.SetForegroundWindow(windowHwnd);
            WIN_API.SetWindowPos(windowHwnd, (IntPtr)WIN_API.SpecialWindowHandles.HWND_TOPMOST, 0, 0, 0, 0, (uint)(WIN_API.SetWindowPosFlags.IgnoreMove | WIN_API.SetWindowPosFlags.IgnoreResize | WIN_API.SetWindowPosFlags.ShowWindow));
        }
        /// <summary>
        /// A new HttpClient per call means the default headers added below belong to this one
        /// request only. Returns true only for a success status code. Only HttpRequestException is
        /// turned into false, so a malformed reqURL throws from the Uri constructor to the caller.
        /// </summary>
        public async Task<bool> SendPostRequest(string reqURL, string data)
        {
            using (var hc = new HttpClient())
            {
                try
                {
                    HttpRequestMessage req = new HttpRequestMessage
                    {
                        RequestUri = new Uri(reqURL),
                        Method = HttpMethod.Post
                    };
                    hc.DefaultRequestHeaders
                      .Accept
                      .Add(new MediaTypeWithQualityHeaderValue("text/plain"));

                    // Two custom headers go on every POST, with values fixed in the code.
                    hc.DefaultRequestHeaders
                      .Add("NdiFormLeads", "YOUR_FORM_LEADS_KEY");
                    hc.DefaultRequestHeaders
                      .Add("X-Sas-Token", "YOUR_SAS_TOKEN");

                    // The body is sent as UTF-8 text/plain, so the caller must pass the payload
                    // already in its final form.
                    req.Content = new StringContent(data, Encoding.UTF8, "text/plain");

                    var response = await hc.SendAsync(req);
                    return response.IsSuccessStatusCode;
                }
                catch (HttpRequestException e)
                {
                    _ = e.Message?.ToString();
                    return false;
                }
            }
        }
        /// <summary>
        /// data is joined to reqURL by plain concatenation, with no separator or escaping. For
        /// example, a base ending in /form plus data ?a=1 requests /form?a=1. The empty default
        /// requests reqURL unchanged.
        /// </summary>
        public async Task<bool> SendGetRequest(string reqURL, string data = "")
        {
            using (var hc = new HttpClient())
            {
                try
                {
                    HttpRequestMessage req = new HttpRequestMessage
                    {
                        RequestUri = new Uri(reqURL + data),
                        Method = HttpMethod.Get
                    };
                    hc.DefaultRequestHeaders
                      .Accept
                      .Add(new MediaTypeWithQualityHeaderValue("text/plain"));

                    var response = await hc.SendAsync(req);
                    return response.IsSuccessStatusCode;
                }
                catch (HttpRequestException e)
                {
                    _ = e.Message?.ToString();
                    return false;
                }
            }
        }


        /// <summary>
        /// Gives access to the command-line values StartWebcamCmdArg and TutorialCmdArg, read when
        /// the main page loads.
        /// </summary>
        private App m_App = System.Windows.Application.Current as App;
        /// <summary>
        /// Set once in the constructor as a device-context reading divided by 96, so a reading of
        /// 144 gives 1.5. OnLoaded and ResizeWindow divide pixel sizes by it to get WPF units.
        /// </summary>
        private readonly float m_dpiScalar;
        private readonly Window m_mainWindow;
        /// <summary>
        /// When true, the constructor skips the registry checks and CheckRegistration loads the
        /// main page directly.
        /// </summary>
        private bool m_disableRegistration = false;
        /// <summary>
        /// Machine-wide profile folder; CreateConfigFileIfNeeded creates it, and a subfolder under
        /// it, when they are missing.
        /// </summary>
        private string m_rootCongigFolder = Environment.GetEnvironmentVariable("AllUsersProfile");
        /// <summary>
        /// JSON file whose ndi.groups.send and ndi.groups.recv strings are read by
        /// ReadySignalHandler and rewritten by WriteGroupNameToConfig.
        /// </summary>
        private string m_configFilePath = Environment.GetEnvironmentVariable("AllUsersProfile") + "\\NDI\\ndi-config.v1.json";
        /// <summary>
        /// LoadTheMainWebPage may subscribe ReadySignalHandler more than once, so this lock and
        /// flag let its body run once per page load. WebBrowserLoadCompleted clears the flag for
        /// each new page.
        /// </summary>
        private object m_readySignalLock = new object();
        private bool m_readySignalHandled = false;
        /// <summary>
        /// Program folder, or empty if the entry assembly's location can't be read. It is mapped as
        /// the virtual host root and used as the base for OpenLocalFile.
        /// </summary>
        private string m_currentWorkingDirectory = "";
        private string m_previousFormSuggestValue = "yes";

        /// <summary>
        /// Mirrors the page's screensaver checkbox. Set from the registry in ReadySignalHandler and
        /// from page messages in ChangeScreenSaverHandler.
        /// </summary>
        private bool m_isScreenSaverActive = false;
        /// <summary>
        /// The autorun flags are loaded from settings in the constructor, changed by page messages,
        /// and written back only in OnClosing.
        /// </summary>
        private bool m_isBridgeAutoRun = false;
        private bool m_isScreenCaptureAutoRun = false;
        private bool m_isWebcamAutoRun = false;
        private bool m_isStudioMonitorAutoRun = false;
        private bool m_isRouterAutoRun = false;

        /// <summary>
        /// Created only when RegistrationResubmit is called with useTimer and no timer exists yet;
        /// reset to null once a timed resubmission succeeds.
        /// </summary>
        private DispatcherTimer m_registrationResubmitTimer = null;
        /// <summary>
        /// Kept in a field so OnClosing can remove the same delegate instance that OnLoaded added.
        /// </summary>
        private HwndSourceHook m_hwndSourceHook;

        public WebcamHelpControl()
        {
            // During shutdown the constructor returns before InitializeComponent, so the window
            // handlers, the hook and the WebView are never set up.
            if (App.HasToShutdown) return;

            // Upgrade runs once; the flag is cleared and saved so later starts skip it.
            if (Properties.Settings.Default.NeedToRestoreSettings)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.NeedToRestoreSettings = false;
                Properties.Settings.Default.Save();
            }

            try
            {
                // Any exception is swallowed and the folder stays empty, which would map the
                // virtual host to the root path.
                m_currentWorkingDirectory =
                  Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            }
            catch { }

            // A RegDate value under the per-user vendor key marks registration as done. After 365
            // days the stored data and the date are cleared so the form shows again. For example,
            // a date 400 days old is deleted, while one 100 days old sets SubmittedRegForm.
            if (m_disableRegistration == false)
            {
                try
                {
                    using RegistryKey declinedForm = Registry.CurrentUser.OpenSubKey("Software\\NDI", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (declinedForm is not null)
                    {
                        var regDateStr = declinedForm.GetValue("RegDate", "") as string;
                        if (regDateStr is not null && regDateStr != "")
                        {
                            // DateTime.Parse uses the current culture; a value it can't parse
                            // throws into the empty catch, leaving SubmittedRegForm false.
                            var regDate = DateTime.Parse(regDateStr);
                            if (DateTime.Now.Subtract(regDate) >= TimeSpan.FromDays(365))
                            {
                                Properties.Settings.Default.RegistrationData = null;
                                Properties.Settings.Default.Save();
                                declinedForm.DeleteValue("RegDate");
                            }
                            else
                            {
                                SubmittedRegForm = true;
                                this.m_previousFormSuggestValue = "yes";
                            }
                        }
                    }
                }
                catch { }
            }


            // Only while registration is still pending (not submitted and no stored data) is the
            // browser's "Use FormSuggest" value read, kept in m_previousFormSuggestValue, and
            // possibly set to yes.
            if (m_disableRegistration == false && ((SubmittedRegForm == false) && string.IsNullOrEmpty(Properties.Settings.Default.RegistrationData)))
            {
                try
                {
                    using RegistryKey useFormSuggest = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Internet Explorer\\Main", RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (useFormSuggest is not null)
                    {
                        var formSuggestValue = useFormSuggest.GetValue("Use FormSuggest", null) as string;
                        this.m_previousFormSuggestValue = formSuggestValue;
                        if ((!string.IsNullOrEmpty(formSuggestValue)) || formSuggestValue != "yes")
                        {
                            useFormSuggest.SetValue("Use FormSuggest", "yes");
                        }
                    }
                }
                catch { }
            }

            // Must run before the WebBrowser element is used below, because that element comes
            // from the XAML.
            InitializeComponent();

            // The control works on the application's MainWindow for sizing, closing and the
            // message hook, not on its own parent.
            m_mainWindow = System.Windows.Application.Current.MainWindow;
            m_mainWindow.Closing += OnClosing;
            Loaded += OnLoaded;

            // The device context is released and the Graphics object disposed right after the
            // single capability read.
            var g = System.Drawing.Graphics.FromHwnd(new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle);
            IntPtr desktop = g.GetHdc();
            m_dpiScalar = WIN_API.GetDeviceCaps(desktop, 88) / 96f;
            g.ReleaseHdc(desktop);
            g.Dispose();

            WebBrowser.PreviewKeyDown += WebBrowserPreviewKeyEventHandler;

            // This is async void, so the constructor continues at its first await. The autorun
            // flags below are read before the WebView is ready and before CheckRegistration runs.
            InitCoreWebView2();

            m_isBridgeAutoRun = Properties.Settings.Default.BridgeAutoRun;
            m_isScreenCaptureAutoRun = Properties.Settings.Default.ScreenCaptureAutoRun;
            m_isWebcamAutoRun = Properties.Settings.Default.WebcamAutoRun;
            m_isStudioMonitorAutoRun = Properties.Settings.Default.StudioMonitorAutoRun;
            m_isRouterAutoRun = Properties.Settings.Default.RouterAutoRun;
        }
        /// <summary>
        /// Decides whether the user sees the registration form or the main page. The main page
        /// loads only when loadMainWebPage is true, either because registration is disabled,
        /// already submitted, waiting in stored data, or because the form failed to load.
        /// </summary>
        public void CheckRegistration(bool loadMainWebPage = false, string contentArg = null)
        {
            if (loadMainWebPage == true && m_disableRegistration == true)
            {
                LoadTheMainWebPage();
                return;
            }

            bool makeGoToWebPage = false;

            bool notSubmittedYet = SubmittedRegForm == false;

            if (notSubmittedYet)
            {
                if (!string.IsNullOrEmpty(Properties.Settings.Default.RegistrationData))
                {
                    // Stored data means the form was filled in earlier but never confirmed. It is
                    // resent without a timer, and the main page loads at once, because
                    // RegistrationResubmit is async void and returns at its first await.
                    RegistrationResubmit(Properties.Settings.Default.RegistrationData, submitImmediately: true);
                    makeGoToWebPage = true;
                }
                else
                {
                    try
                    {
                        // The form is served from the virtual host. A "registration data" message
                        // from the page later reaches RegistrationEventHandler through
                        // HandleMessage.
                        WebBrowser.Source = new Uri("https://ndilauncher.host/NDI Launcher/src/reg_form.html");
                    }
                    catch (Exception)
                    {
                        // If setting Source throws, the user is sent on to the main page instead
                        // of being left with no page.
                        makeGoToWebPage = true;
                    }
                }
            }
            else
            {
                makeGoToWebPage = true;
            }

            // With loadMainWebPage false, only the resubmission or the navigation to the form
            // takes place.
            if (loadMainWebPage && makeGoToWebPage)
                LoadTheMainWebPage();
        }

        /// <summary>
        /// Builds the WebView2 environment with its user data folder in the temp path, then waits
        /// for the control's core to be created. Only after that can CoreWebView2 settings, the
        /// host mapping and Source assignments take effect.
        /// </summary>
        private async void InitCoreWebView2()
        {
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, Path.GetTempPath(), null);
            await WebBrowser.EnsureCoreWebView2Async(env);

            // The folder is given with forward slashes and a trailing slash. DenyCors blocks
            // cross-origin requests from other origins to this host.
            WebBrowser.CoreWebView2.SetVirtualHostNameToFolderMapping("ndilauncher.host",
              m_currentWorkingDirectory.Replace('\\', '/') + "/",
              CoreWebView2HostResourceAccessKind.DenyCors);

            // Turning off accelerator keys, context menus, dev tools and the status bar makes the
            // page behave like application UI rather than a browser.
            WebBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            WebBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
            WebBrowser.CoreWebView2.Settings.AreDevToolsEnabled = false;
            WebBrowser.CoreWebView2.Settings.IsStatusBarEnabled = false;

            // Each DOMContentLoaded runs WebBrowserLoadCompleted, which rewires message handling
            // for the new page.
            WebBrowser.CoreWebView2.DOMContentLoaded += WebBrowserLoadCompleted;



            // Runs only after the core exists, so the first navigation is not lost.
            CheckRegistration(loadMainWebPage: true);
        }

        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, F5 is blocked with any modifiers. The letter
        /// keys and Zoom are blocked only when Ctrl is the sole modifier held.
        /// </summary>
        private void WebBrowserPreviewKeyEventHandler(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F5
                || (e.Key == Key.R
                || e.Key == Key.O
                || e.Key == Key.N
                || e.Key == Key.T
                || e.Key == Key.L
                || e.Key == Key.Zoom
                || e.Key == Key.P
                || e.Key == Key.F)
                && Keyboard.Modifiers == ModifierKeys.Control
            )
            {
                e.Handled = true;
            }
        }
        /// <summary>
        /// Handles App.HelpIdMessage and ignores all other messages. It always returns zero without
        /// setting handled, so WPF still processes every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int GWL_STYLE = -16;
            const long WS_MINIMIZE = 0x20000000;
            const int SW_RESTORE = 9;

            if (msg == App.HelpIdMessage)
            {
                var handle = new WindowInteropHelper(System.Windows.Application.Current.MainWindow).Handle;

                // The window is restored only when its style has the minimized bit; a normal or
                // maximized window keeps its state.
                if ((WIN_API.GetWindowLong(handle, GWL_STYLE) & WS_MINIMIZE) == WS_MINIMIZE)
                    WIN_API.ShowWindow(handle, SW_RESTORE);

                WIN_API.SetForegroundWindow(handle);

                // lParam carries a tutorial value. IsDefined filters out values with no enum
                // member, so only a defined member's name reaches the startHelp script.
                App.TutorialNames targetPage = (App.TutorialNames)(long)lParam;
                if (Enum.IsDefined(typeof(App.TutorialNames), targetPage))
                {
                    WebBrowser.ExecuteScriptAsync("startHelp(\"" + Enum.GetName(typeof(App.TutorialNames), targetPage) + "\")");
                }
            }
            return IntPtr.Zero;
        }
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The hook delegate is created before the null check so the field is set even when no
            // HwndSource exists; the sizing below is then skipped.
            var windowSource = HwndSource.FromHwnd(new WindowInteropHelper(m_mainWindow).Handle);
            m_hwndSourceHook = new HwndSourceHook(WndProc);
            if (windowSource is null)
                return;

            windowSource.AddHook(m_hwndSourceHook);

            // Sizing runs only when no saved size exists. The window takes 70% of the monitor in
            // WPF units, fitted to 16:9 and centred. For example, at 1920x1080 and a scalar of 1,
            // the height is 756, the width 1344, the top 162 and the left 288.
            if (Properties.Settings.Default.MainWindowHeight <= 0 && Properties.Settings.Default.MainWindowWidth <= 0)
            {
                try
                {
                    IntPtr hWnd = new WindowInteropHelper(m_mainWindow).Handle;

                    if (hWnd != IntPtr.Zero)
                    {
                        var monitorHandle = WIN_API.MonitorFromWindow(hWnd, WIN_API.MONITOR_DEFAULTTONEAREST);
                        if (hWnd != IntPtr.Zero)
                        {
                            var monitorInfo = new WIN_API.MonitorInfoEx();
                            monitorInfo.cbSize = (uint)Marshal.SizeOf(monitorInfo);
                            WIN_API.GetMonitorInfo(monitorHandle, ref monitorInfo);

                            var processesWindowLeft = ((double)monitorInfo.Monitor.Right) / m_dpiScalar;
                            var processesWindowBottom = ((double)monitorInfo.Monitor.Bottom) / m_dpiScalar;
                            var newHeight = processesWindowBottom * 0.7;
                            var newWidth = processesWindowLeft * 0.7;

                            var windowAspectRatio = ((double)16) / ((double)9); //height is dependent

                            // The first branch applies when the 16:9 width fits within 70% of the
                            // width. Otherwise the width is the limit and the height is derived
                            // from it.
                            if (newHeight * windowAspectRatio <= newWidth)
                            {
                                m_mainWindow.Height = newHeight;
                                m_mainWindow.Width = newHeight * windowAspectRatio;
                            }
                            else if (newWidth / windowAspectRatio <= newHeight)
                            {
                                m_mainWindow.Height = newWidth / windowAspectRatio;
                                m_mainWindow.Width = newWidth;
                            }

                            // Centres the window on the monitor's right and bottom edges halved,
                            // after they were scaled by the DPI scalar.
                            m_mainWindow.Top = (processesWindowBottom / 2) - (m_mainWindow.Height / 2);
                            m_mainWindow.Left = (processesWindowLeft / 2) - (m_mainWindow.Width / 2);
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Each page message is JSON with a "type" string and a "data" value whose expected type
        /// depends on the case: string for actions, bool for toggles.
        /// </summary>
        private void HandleMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            JObject receivedJSON = JObject.Parse(args.WebMessageAsJson);

            var type = receivedJSON["type"].Value<string>();
            switch (type)
            {
                case "open file":
                    OpenLocalFile(receivedJSON["data"].Value<string>());
                    break;
                case "open link":
                    OpenLink(receivedJSON["data"].Value<string>());
                    break;
                case "start app":
                    StartApp(receivedJSON["data"].Value<string>());
                    break;
                case "group name change":
                    NDIGroupNameEventHandler(receivedJSON["data"].Value<string>());
                    break;
                case "screensaver ischecked":
                    ChangeScreenSaverHandler(receivedJSON["data"].Value<bool>());
                    break;
                case "ndi bridge autorun":
                    // The autorun choices change only in memory here; OnClosing saves them.
                    m_isBridgeAutoRun = receivedJSON["data"].Value<bool>();
                    break;
                case "screen capture autorun":
                    m_isScreenCaptureAutoRun = receivedJSON["data"].Value<bool>();
                    break;
                case "webcam autorun":
                    m_isWebcamAutoRun = receivedJSON["data"].Value<bool>();
                    break;
                case "studio monitor autorun":
                    m_isStudioMonitorAutoRun = receivedJSON["data"].Value<bool>();
                    break;
                case "router autorun":
                    m_isRouterAutoRun = receivedJSON["data"].Value<bool>();
                    break;
                case "registration data":
                    RegistrationEventHandler(receivedJSON["data"].Value<string>());
                    break;
                case "screen capture toggle":
                    // Unlike the autorun flags, this toggle is saved as soon as it arrives.
                    Properties.Settings.Default.ScreenCaptureToggle = receivedJSON["data"].Value<bool>();
                    Properties.Settings.Default.Save();
                    break;
                default:
                    Console.WriteLine("Nothing");
                    break;
            }

        }
        /// <summary>
        /// Looks up the app by the id the page sends and calls its Start.
        /// </summary>
        private void StartApp(string id)
        {
            var app = NdiApp.IdToAppDict[id];
            if (app == null) return;
            app.Start();
        }

        private void LoadTheMainWebPage()
        {
            try
            {
                // Skipped when a webcam argument is present, so FirstLaunch keeps its previously
                // saved value in that case.
                if (string.IsNullOrEmpty(m_App.StartWebcamCmdArg))
                {
                    using RegistryKey showChoiceKey = Registry.CurrentUser.OpenSubKey(SHOW_CHOICE_SCREEN, RegistryKeyPermissionCheck.ReadWriteSubTree);
                    if (showChoiceKey is not null)
                    {
                        // A build newer than the stored one counts as a first launch. For example,
                        // a stored 120 and a current 125 set FirstLaunch, clear the restore
                        // location and store 125.
                        if (Convert.ToInt32(showChoiceKey.GetValue("LastBuild", "0")) < GetBuildNumber())
                        {
                            Properties.Settings.Default.FirstLaunch = true;
                            Properties.Settings.Default.RestoreLocationName = string.Empty;
                            showChoiceKey.SetValue("LastBuild", GetBuildNumber());
                        }
                        else Properties.Settings.Default.FirstLaunch = false;
                    }
                    else
                    {
                        // With no key yet, the launch is treated as a first launch and the key is
                        // created with the current build.
                        Properties.Settings.Default.FirstLaunch = true;
                        using RegistryKey showChoiceKeyNew = Registry.CurrentUser.CreateSubKey(SHOW_CHOICE_SCREEN, RegistryKeyPermissionCheck.ReadWriteSubTree);
                        showChoiceKeyNew?.SetValue("LastBuild", GetBuildNumber());
                    }
                }

                Properties.Settings.Default.Save();

                // A saved size from OnClosing overrides the size OnLoaded computed on the first
                // run.
                if (Properties.Settings.Default.MainWindowHeight > 0 && Properties.Settings.Default.MainWindowWidth > 0)
                {
                    m_mainWindow.Height = Properties.Settings.Default.MainWindowHeight;
                    m_mainWindow.Width = Properties.Settings.Default.MainWindowWidth;
                }
            }
            catch { }

            // Each call adds another NavigationCompleted subscription. The m_readySignalHandled
            // flag makes only the first one act per page load.
            NdiApp.WebBrowser = WebBrowser;
            WebBrowser.NavigationCompleted += ReadySignalHandler;
            WebBrowser.Source = new Uri("https://ndilauncher.host/NDI Launcher/src/index_win.html");
        }

        /// <summary>
        /// Saves the window size and the in-memory autorun flags, then removes the message hook if
        /// the window still has a handle.
        /// </summary>
        private void OnClosing(object sender, EventArgs e)
        {
            try
            {
                Properties.Settings.Default.MainWindowHeight = m_mainWindow.Height;
                Properties.Settings.Default.MainWindowWidth = m_mainWindow.Width;
                Properties.Settings.Default.BridgeAutoRun = m_isBridgeAutoRun;
                Properties.Settings.Default.ScreenCaptureAutoRun = m_isScreenCaptureAutoRun;
                Properties.Settings.Default.WebcamAutoRun = m_isWebcamAutoRun;
                Properties.Settings.Default.StudioMonitorAutoRun = m_isStudioMonitorAutoRun;
                Properties.Settings.Default.RouterAutoRun = m_isRouterAutoRun;
                Properties.Settings.Default.Save();
            }
            catch { }

            if (new WindowInteropHelper(m_mainWindow).Handle != IntPtr.Zero)
            {
                var windowSource = HwndSource.FromHwnd(new WindowInteropHelper(m_mainWindow).Handle);
                if (m_hwndSourceHook != null && windowSource is not null)
                    windowSource.RemoveHook(m_hwndSourceHook);
            }
        }

        private string GetCurrentVersion()
        {
            return "win" + Assembly.GetEntryAssembly().GetName().Version.ToString().Replace(".", "_");
        }

        /// <summary>
        /// Converts the current size from pixels to WPF units and adds 4 to each side. For example,
        /// a width of 1500 at a scalar of 1.5 becomes 1004.
        /// </summary>
        private void ResizeWindow()
        {
            m_mainWindow.Width /= m_dpiScalar;
            m_mainWindow.Height /= m_dpiScalar;

            m_mainWindow.Width += 4;
            m_mainWindow.Height += 4;
        }

        /// <summary>
        /// Records the submission date only when the vendor key already exists. The constructor
        /// later reads this date to suppress the form for 365 days.
        /// </summary>
        private void WriteRegistrationDateToRegistry()
        {
            try
            {
                using RegistryKey declinedForm = Registry.CurrentUser.OpenSubKey("Software\\NDI", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (declinedForm is not null)
                {
                    // Write the current UTC time (to allow for proper comparison between countries, because it is universal)
                    declinedForm.SetValue("RegDate", DateTime.UtcNow.Date.ToLongDateString());
                    // Clearing the stored data stops CheckRegistration from resending it on the
                    // next start.
                    Properties.Settings.Default.RegistrationData = null;
                    Properties.Settings.Default.Save();
                }
            }
            catch { }
        }

        /// <summary>
        /// regData holds up to two lines split on newline. The first is appended to the GET
        /// address, and the second, if present, is POSTed. Only the GET's success marks
        /// registration as submitted. For example, "a\nb" sends a GET with "a" and a POST with "b".
        /// </summary>
        private async void RegistrationResubmit(string regData,
          bool submitImmediately = false,
          bool useTimer = false)
        {
            // Empty data, "none" in any case, or an earlier success ends the call with no request.
            if (string.IsNullOrEmpty(regData) || regData.ToLower() == "none" || SubmittedRegForm == true)
                return;

            if (submitImmediately)
            {
                try
                {
                    string[] regDataArr = regData.Split('\n');
                    if (regDataArr.Length == 0)
                        return;
                    //Get
                    bool successReq = await SendGetRequest(RegFormURL, regDataArr[0]);
                    if (regDataArr.Length > 1)
                    {
                        //Post
                        await SendPostRequest(RegFormURLDoom, regDataArr[1]);
                    }
                    // A failed GET leaves SubmittedRegForm false, so the data stays in settings
                    // and is retried on the next start.
                    if (successReq)
                    {
                        SubmittedRegForm = true;

                        if (m_registrationResubmitTimer is not null)
                            m_registrationResubmitTimer.Stop();

                        WriteRegistrationDateToRegistry();
                    }
                }
                catch { }
            }
            // A retry timer is created only on request, only while registration is pending, and
            // only if none exists. Background priority keeps its ticks behind UI work on the
            // dispatcher.
            if (SubmittedRegForm == false && m_registrationResubmitTimer == null && useTimer == true)
            {
                m_registrationResubmitTimer = new DispatcherTimer(DispatcherPriority.Background);
                m_registrationResubmitTimer.Interval = TimeSpan.FromMinutes(5);
                // Every five minutes the same two-line submission is repeated until a GET
                // succeeds.
                m_registrationResubmitTimer.Tick += async (object registrationResubmitSender, EventArgs args) =>
                {
                    if (SubmittedRegForm == false)
                    {
                        try
                        {
                            string[] regDataArr = regData.Split('\n');
                            if (regDataArr.Length == 0)
                                return;
                            //Get
                            bool successReq = await SendGetRequest(RegFormURL, regDataArr[0]);
                            if (regDataArr.Length > 1)
                            {
                                //Post
                                await SendPostRequest(RegFormURLDoom, regDataArr[1]);
                            }
                            if (successReq)
                            {
                                // The date is written and the timer is stopped through both the
                                // sender and the field, then the field is cleared so a later call
                                // may create a new timer.
                                SubmittedRegForm = true;
                                WriteRegistrationDateToRegistry();

                                ((DispatcherTimer)registrationResubmitSender).Stop();

                                if (m_registrationResubmitTimer is not null && m_registrationResubmitTimer.IsEnabled)
                                    m_registrationResubmitTimer.Stop();

                                m_registrationResubmitTimer = null;
                                return;
                            }
                        }
                        catch { }
                    }

                    // Also stops the timer when some other path has already set SubmittedRegForm.
                    if (SubmittedRegForm == true)
                    {
                        ((DispatcherTimer)registrationResubmitSender).Stop();

                        if (m_registrationResubmitTimer is not null && m_registrationResubmitTimer.IsEnabled)
                            m_registrationResubmitTimer.Stop();

                        m_registrationResubmitTimer = null;
                    }
                };
                m_registrationResubmitTimer.Start();
            }
        }
        /// <summary>
        /// Handles form data sent by the page. The data is saved before sending, so a failed send
        /// is retried by CheckRegistration on a later start. The main page loads first, and the
        /// submission then continues asynchronously.
        /// </summary>
        private void RegistrationEventHandler(string regData)
        {
            if (string.IsNullOrEmpty(regData) || regData.ToLower() == "none")
                return;
            Properties.Settings.Default.RegistrationData = regData;
            Properties.Settings.Default.Save();

            LoadTheMainWebPage();

            RegistrationResubmit(regData, submitImmediately: true);
        }
        /// <summary>
        /// A trailing comma is added when missing, so "Studio" is stored as "Studio,".
        /// </summary>
        private void NDIGroupNameEventHandler(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return;

            if (!groupName.EndsWith(","))
                groupName += ',';

            WriteGroupNameToConfig(groupName);
        }
        /// <summary>
        /// Splits a group string into names. A name is either double-quoted, and may then hold
        /// commas, or runs up to the next comma. Leading commas and spaces between names are
        /// skipped. For example, "My Group", Cam, gives [My Group, Cam]. Null or empty input gives
        /// an empty list.
        /// </summary>
        private List<string> ParseReceiveSendGroupNames(string groupNameStr)
        {
            List<string> groupNames = new List<string>();
            if (string.IsNullOrEmpty(groupNameStr)) return groupNames;
            string groupName = "";
            char quotes = '\0';
            for (int i = 0; i < groupNameStr.Length; i++)
            {
                char symb = groupNameStr[i];
                // quotes holds the character that ends the current name: a double quote for quoted
                // names and a comma for bare ones. The null character means no name has started.
                if (!string.IsNullOrEmpty(groupName) || quotes != '\0')
                {
                    if (symb == quotes)
                    {
                        if (!string.IsNullOrEmpty(groupName))
                        {
                            groupNames.Add(groupName);
                            groupName = "";
                        }
                        quotes = '\0';
                    }
                    else groupName += symb.ToString();
                }
                else if (symb != ',' && symb != ' ')
                {
                    if (symb == '"') quotes = '"';
                    else
                    {
                        groupName += symb.ToString();
                        // A bare name keeps any inner or trailing spaces up to its comma, so "Cam
                        // ," yields "Cam ".
                        quotes = ',';
                    }
                }
            }
            // A bare name with no closing comma at the end of the input is still kept.
            if (!string.IsNullOrEmpty(groupName)) groupNames.Add(groupName);

            return groupNames;
        }
        /// <summary>
        /// Keeps the minuend's order and duplicates, dropping every element found in the
        /// subtrahend. For example, [a, b, c] minus [b] gives [a, c].
        /// </summary>
        private List<string> SubstactList(List<string> minuend, List<string> subtrahend)
        {
            return minuend.Where(minuendElem => subtrahend.Any(subtrahendElem => subtrahendElem == minuendElem) == false).ToList<string>();
        }
        /// <summary>
        /// Returns the send or recv string, or null when the file is missing, has no ndi.groups,
        /// lacks the key, or fails to parse. Null then parses to an empty list.
        /// </summary>
        private string ReadGroupNamesFromJSONConfig(bool sendGroup = true)
        {
            try
            {
                if (File.Exists(m_configFilePath))
                {
                    JObject config = JObject.Parse(File.ReadAllText(m_configFilePath));
                    if (config["ndi"] is null || config["ndi"]["groups"] is null)
                        return null;
                    if (sendGroup)
                        return config["ndi"]["groups"]["send"].Value<string>();
                    return config["ndi"]["groups"]["recv"].Value<string>();
                }
            }
            catch
            {
                return null;
            }
            return null;
        }
        /// <summary>
        /// The send list becomes the new value as given. The recv list keeps its names except those
        /// that were only in the old send list and were not chosen again, then adds the new names.
        /// Public is put first if absent.
        /// </summary>
        private void WriteGroupNameToConfig(string groupName)
        {
            bool configFileExists = File.Exists(m_configFilePath);

            try
            {
                if (configFileExists == false)
                {
                    CreateConfigFileIfNeeded();
                    configFileExists = File.Exists(m_configFilePath);
                }
            }
            catch { }

            JObject configJSON;

            // An unreadable file is replaced by the default config before the old groups are read,
            // so the old groups are then read from the defaults.
            try
            {
                configJSON = JObject.Parse(File.ReadAllText(m_configFilePath));
            }
            catch
            {
                ResetConfig();
            }

            string sendGroupJSONStr = groupName;
            string recvGroupJSONStr = groupName;

            var groupNamesResult = ParseReceiveSendGroupNames(groupName);

            // Example: old send "A,", old recv "Public, A, X", new "B,". The old send minus new is
            // [A], recv minus that is [Public, X], and adding B gives recv "Public, X, B".
            List<string> groupNamesSend = ParseReceiveSendGroupNames(ReadGroupNamesFromJSONConfig(true));
            List<string> groupNamesSendWithoutCurrSendGroups = SubstactList(groupNamesSend, groupNamesResult);
            List<string> groupNamesRecv = ParseReceiveSendGroupNames(ReadGroupNamesFromJSONConfig(false));

            // The HashSet drops duplicate names before they are joined with ", ".
            HashSet<string> jsonInfoRecvGroupNames = new HashSet<string>(SubstactList(groupNamesRecv, groupNamesSendWithoutCurrSendGroups));
            jsonInfoRecvGroupNames.UnionWith(groupNamesResult);
            recvGroupJSONStr = string.Join(", ", jsonInfoRecvGroupNames);
            // The Public check ignores case, commas and surrounding spaces, so "public," counts as
            // present.
            if (!jsonInfoRecvGroupNames.Any((string name) => name.Trim().Trim(',').Trim().ToLower() == "public")) recvGroupJSONStr = "Public, " + recvGroupJSONStr;

            try
            {
                // The file is read again before writing, and nothing is written if it still
                // doesn't exist. Missing ndi or groups objects are created.
                configFileExists = File.Exists(m_configFilePath);
                if (configFileExists)
                {
                    configJSON = JObject.Parse(File.ReadAllText(m_configFilePath));
                    if (configJSON["ndi"] is null)
                        configJSON["ndi"] = (JObject.Parse("{\"groups\": {} }"));
                    if (configJSON["ndi"]["groups"] is null)
                        configJSON["ndi"]["groups"] = (JObject.Parse("{}"));
                    configJSON["ndi"]["groups"]["send"] = sendGroupJSONStr;
                    configJSON["ndi"]["groups"]["recv"] = recvGroupJSONStr;
                    File.WriteAllText(m_configFilePath, configJSON.ToString());
                }
            }
            catch { }
        }

        /// <summary>
        /// Opens a file named by the page relative to the program folder. Paths that resolve
        /// outside that folder or to no existing file are ignored. For example, docs/../../x
        /// resolves above the base and returns.
        /// </summary>
        private void OpenLocalFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;

            string targetPath;
            try
            {
                // Both paths go through GetFullPath, so ".." segments are resolved before the
                // prefix check. The trailing slash on the base stops a sibling folder whose name
                // starts with the same text from matching.
                var basePath = Path.GetFullPath(m_currentWorkingDirectory.Replace('\\', '/') + "/");
                targetPath = Path.GetFullPath(m_currentWorkingDirectory.Replace('\\', '/') + "/" + path);
                if (!targetPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
                    return;
            }
            catch
            {
                return;
            }

            if (!File.Exists(targetPath))
                return;

            try
            {
                // UseShellExecute opens the file with its associated program rather than running
                // it as an executable directly.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = targetPath,
                    UseShellExecute = true
                };
                Process.Start(info);
            }
            catch { }
        }

        /// <summary>
        /// Accepts only absolute http, https or mailto URIs and hands them to the shell's default
        /// handler; anything else is ignored.
        /// </summary>
        private void OpenLink(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri linkUri) ||
                (linkUri.Scheme != Uri.UriSchemeHttp &&
                 linkUri.Scheme != Uri.UriSchemeHttps &&
                 linkUri.Scheme != Uri.UriSchemeMailto))
                return;

            try
            {
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = linkUri.AbsoluteUri,
                    UseShellExecute = true
                };
                Process.Start(info);
            }
            catch { }
        }


        /// <summary>
        /// Returns false only when the screensaver file is missing from the system directory or a
        /// registry call throws. A missing Desktop key still returns true.
        /// </summary>
        private bool SetScreenSaver(bool active)
        {
            try
            {
                if (!File.Exists(Environment.SystemDirectory + "\\NDI.scr"))
                    return false;

                using RegistryKey screenSaverKey =
                  Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", RegistryKeyPermissionCheck.ReadWriteSubTree);
                if (screenSaverKey is not null)
                {
                    var currentScreenSaver = screenSaverKey.GetValue("SCRNSAVE.EXE", null) as string;

                    // Turning on sets SCRNSAVE.EXE unless it already ends with the expected file
                    // name. Turning off deletes the value whenever it exists, whatever screensaver
                    // it names.
                    if (active)
                    {
                        if (string.IsNullOrEmpty(currentScreenSaver) ||
                          !currentScreenSaver.EndsWith("\\NDI.scr"))
                        {
                            screenSaverKey.SetValue("SCRNSAVE.EXE", Environment.SystemDirectory + "\\NDI.scr");
                        }
                    }
                    else
                    {
                        if (currentScreenSaver is not null)
                            screenSaverKey.DeleteValue("SCRNSAVE.EXE");
                    }
                }
            }
            catch { return false; }

            return true;
        }
        /// <summary>
        /// Only a failed switch-on is reverted, both in the field and in the page checkbox. A
        /// failed switch-off leaves the field false.
        /// </summary>
        private void ChangeScreenSaverHandler(bool isActive)
        {
            m_isScreenSaverActive = isActive;
            if (!SetScreenSaver(m_isScreenSaverActive) && m_isScreenSaverActive)
            {
                m_isScreenSaverActive = false;
                WebBrowser.CoreWebView2.ExecuteScriptAsync("setScreenSaverCheckbox(false)");
            }
        }

        /// <summary>
        /// Runs at the end of a navigation and sends the starting state to the page once per load:
        /// the variables, the screen-capture toggle, the group name, the checkboxes, then
        /// StartExecution and an optional tutorial.
        /// </summary>
        private void ReadySignalHandler(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            lock (m_readySignalLock)
            {
                if (m_readySignalHandled) return;
                m_readySignalHandled = true;

                #region Create JSON message to Web Browser
                string msg = String.Empty;
                // A webcam command-line argument wins. It is serialized with JsonConvert, so
                // quotes in it are escaped. Otherwise, a known restore location on a non-first
                // launch also sends setStartLocation. All branches send showChoice false.
                if (!string.IsNullOrEmpty(m_App.StartWebcamCmdArg))
                {
                    msg = $@"{{
                        ""type"": ""setVarState"",
                        ""data"": {{
                            ""showChoice"": false,
                            ""startWebcam"": {JsonConvert.SerializeObject(m_App.StartWebcamCmdArg)},
                            ""showNDIMessage"": false,
                            ""installedVersion"": ""{GetCurrentVersion()}""
                        }}
                    }}";
                }
                else if (Properties.Settings.Default.FirstLaunch == false &&
                  !string.IsNullOrEmpty(Properties.Settings.Default.RestoreLocationName))
                {

                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setStartLocation(" +
                      JsonConvert.SerializeObject(Properties.Settings.Default.RestoreLocationName) + ")");

                    msg = $@"{{
                        ""type"": ""setVarState"",
                        ""data"": {{
                            ""showChoice"": false,
                            ""startWebcam"": null,
                            ""showNDIMessage"": false,
                            ""installedVersion"": ""{GetCurrentVersion()}""
                        }}
                    }}";
                }
                else
                {
                    msg = $@"{{
                        ""type"": ""setVarState"",
                        ""data"": {{
                            ""showChoice"": false,
                            ""startWebcam"": null,
                            ""showNDIMessage"": false,
                            ""installedVersion"": ""{GetCurrentVersion()}""
                        }}
                    }}";
                }

                WebBrowser.CoreWebView2.PostWebMessageAsJson(msg);

                // The saved bool is lowercased into a JSON literal, so True becomes true.
                WebBrowser.CoreWebView2.PostWebMessageAsJson(@$"{{
                            ""type"": ""setScreenCaptureToggle"",
                            ""data"": {{
                                ""toggle"": {Properties.Settings.Default.ScreenCaptureToggle.ToString().ToLower()}
                            }}
                        }}");

                // A config created just now holds the default Public groups, so the file is not
                // read again.
                bool configFileIsCreatedNow = false;
                if (!File.Exists(m_configFilePath))
                {
                    CreateConfigFileIfNeeded();
                    configFileIsCreatedNow = true;
                }

                var ndiGroupName = "Public";
                if (!configFileIsCreatedNow)
                {
                    try
                    {
                        if (File.Exists(m_configFilePath))
                        {
                            JObject config = JObject.Parse(File.ReadAllText(m_configFilePath));
                            if (config["ndi"] is not null && config["ndi"]["groups"] is not null && config["ndi"]["groups"]["send"] is not null)
                            {
                                var receivedVal = config["ndi"]["groups"]["send"].ToString();
                                if (!string.IsNullOrEmpty(receivedVal))
                                    ndiGroupName = receivedVal;
                            }
                        }
                    }
                    catch { }
                }

                // With the commas trimmed, a send value of "Studio," becomes Studio and is sent to
                // the page. Public in any case sends nothing.
                if (ndiGroupName.Trim(',').ToLower() != "public")
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setNDIPrivacyGroupNameAndUpdateCheckmark(" +
                        JsonConvert.SerializeObject(ndiGroupName.Trim(',')) +
                      ")");

                #endregion

                try
                {

                    // The screensaver checkbox is only ever switched on here, when the registry
                    // already points at the expected file; it is never cleared.
                    if (File.Exists(Environment.SystemDirectory + "\\NDI.scr"))
                    {

                        using RegistryKey screenSaverCheck =
                        Registry.CurrentUser.OpenSubKey("Control Panel\\Desktop", RegistryKeyPermissionCheck.ReadSubTree);
                        if (screenSaverCheck is not null)
                        {
                            var currentScreenSaver = screenSaverCheck.GetValue("SCRNSAVE.EXE", "") as string;
                            if (!string.IsNullOrEmpty(currentScreenSaver) && currentScreenSaver.EndsWith("\\NDI.scr"))
                            {
                                m_isScreenSaverActive = true;
                            }
                        }

                    }

                }
                catch { }
                if (m_isScreenSaverActive)
                {
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setScreenSaverCheckbox(true)");
                }

                // A checkbox script is run only for flags that are true.
                if (m_isBridgeAutoRun)
                {
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setBridgeAutoRunCheckbox(true)");
                }
                if (m_isScreenCaptureAutoRun)
                {
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setScreenCaptureAutoRunCheckbox(true)");
                }
                if (m_isWebcamAutoRun)
                {
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setWebcamAutoRunCheckbox(true)");
                }
                if (m_isStudioMonitorAutoRun)
                {
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setStudioMonitorAutoRunCheckbox(true)");
                }
                if (m_isRouterAutoRun)
                {
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("setRouterAutoRunCheckbox(true)");
                }

                // Runs after all the state messages and scripts above have been issued.
                WebBrowser.CoreWebView2.ExecuteScriptAsync("StartExecution()");

                // A tutorial asked for on the first instance's command line opens as WndProc opens one.
                if (Enum.IsDefined(typeof(App.TutorialNames), m_App.TutorialCmdArg))
                    WebBrowser.CoreWebView2.ExecuteScriptAsync("startHelp(\"" + m_App.TutorialCmdArg + "\")");
            }

        }

        /// <summary>
        /// Creates the profile folder, its subfolder and a default config with both groups set to
        /// "Public,". An existing config file is left untouched, and write failures are swallowed.
        /// </summary>
        private void CreateConfigFileIfNeeded()
        {
            if (Directory.Exists(m_rootCongigFolder) == false)
            {
                Directory.CreateDirectory(m_rootCongigFolder);
            }

            bool dirExists = Directory.Exists(m_rootCongigFolder + "\\NDI");

            if (dirExists == false)
            {
                Directory.CreateDirectory(m_rootCongigFolder + "\\NDI");
            }

            if (dirExists == false || File.Exists(m_configFilePath) == false)
            {
                try
                {
                    using StreamWriter configWriter = File.CreateText(m_configFilePath);
                    configWriter.Write(@"{
  ""ndi"": {
    ""groups"": {
      ""send"": ""Public,"",
      ""recv"": ""Public,""
    }
  }
}");
                    configWriter.Flush();

                }
                catch { }
            }
        }

        /// <summary>
        /// Deletes the config and recreates the defaults. Any failure is swallowed, which may leave
        /// no file.
        /// </summary>
        private void ResetConfig()
        {
            try
            {
                if (File.Exists(m_configFilePath))
                    File.Delete(m_configFilePath);

                CreateConfigFileIfNeeded();
            }
            catch { }
        }

        private void WebBrowserLoadCompleted(object sender, CoreWebView2DOMContentLoadedEventArgs e)
        {
            // Removing before adding keeps exactly one HandleMessage subscription, however many
            // pages load.
            WebBrowser.CoreWebView2.WebMessageReceived -= HandleMessage;
            WebBrowser.CoreWebView2.WebMessageReceived += HandleMessage;
            // Clears the guard so this page's NavigationCompleted can send the starting state
            // again.
            m_readySignalHandled = false;

            BrowserHandle = WebBrowser.Handle;

            // The source comes back percent-encoded, so it is unescaped for the space in the
            // folder name to match. Only the main page registers this control as
            // NdiApp.WebcamHelpControlInstance.
            if (Uri.UnescapeDataString(WebBrowser.CoreWebView2.Source).StartsWith("https://ndilauncher.host/NDI Launcher/src/index_win.html"))
                NdiApp.WebcamHelpControlInstance = this;
        }

        /// <summary>
        /// Reads the AssemblyBuildNumber attribute of the executing assembly and returns 0 when it
        /// is absent.
        /// </summary>
        private static int GetBuildNumber()
        {
            int buildNumber = 0;

            object[] attributes =
              Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyBuildNumber), false);
            if (attributes.Length > 0)
            {
                AssemblyBuildNumber versionAttribute =
                  attributes.First() as AssemblyBuildNumber;
                if (versionAttribute is not null)
                    buildNumber = versionAttribute.Value;
            }

            return buildNumber;
        }
    }
}
