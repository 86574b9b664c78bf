/*
 * Hosts a WebBrowser window that reports each navigation to listeners and turns links to installer
 * files into a local download. Navigating is the centre: it raises NavigationEvent, cancels URLs
 * that begin with CancelURL, and, when FileToDownload is set, stops browsing to installer-looking
 * links. For a link to another file it first asks the user to confirm. It then downloads with
 * WebClient into the Internet Explorer download directory while a ProgressDialog shows progress.
 * Completed records success in HaveDownload and closes the window, so callers read FileToDownload
 * and HaveDownload after the dialog closes.
 */
using Components.UI.Controls;
using Components.UI.Styles;
using Framework.UI;
using Framework.UI.Graphics;
using Framework.UI.Localization;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Navigation;
using Button = System.Windows.Controls.Button;
using Grid = System.Windows.Controls.Grid;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;
using WebBrowser = System.Windows.Controls.WebBrowser;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// Carries the full text of the URI being navigated to NavigationEvent handlers.
    /// </summary>
    public class NavigationEventArgs : EventArgs
    {
        #region Properties
        /// <summary>
        /// Empty when the navigation had no URI.
        /// </summary>
        public string UrlString { get; set; }

        #endregion //Properties
    }

    /// <summary>
    /// Interaction logic for BrowserDialog.xaml
    /// </summary>
    public partial class Browser_Dialog : Window
    {
        /// <summary>
        /// COM declaration used to query the browser document for the hosting browser object.
        /// </summary>
        [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"),
        System.Runtime.InteropServices.InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IServiceProvider
        {
            /// <summary>
            /// The returned interface pointer is marshaled as a plain object and then cast by the
            /// caller.
            /// </summary>
            [return: MarshalAs(UnmanagedType.IUnknown)]
            object QueryService(ref Guid guidService, ref Guid riid);
        }

        /// <summary>
        /// Service id passed to QueryService to reach the top-level browser object.
        /// </summary>
        private static readonly Guid SID_SWebBrowserApp =
            new Guid("0002DF05-0000-0000-C000-000000000046");

        /// <summary>
        /// Stays null until the first Navigated event, which is why Navigating calls Stop through
        /// the null-conditional operator.
        /// </summary>
        SHDocVw.IWebBrowser2 myWebBrowser2;

        #region Fields

        /// <summary>
        /// Set only while a download runs; Completed checks it for null and clears it.
        /// </summary>
        ProgressDialog progressdialog;

        #endregion //Fields

        #region Properties

        // A string to hold your temp. filename
        public string FileToDownload { get; set; } = null;
        // string for the URL to detect as a cancellation of downloading something
        public string CancelURL { get; set; } = null;
        // This Boolean will determine whether the update needs_to_be_performed
        public bool HaveDownload { get; set; } = false;

        #endregion //Properties

        // This Event handler will translate the url being navigated into an event. There is 
        //  some processing done down below to cancel the actual navigating of the Nav browser
        //  and to detect an installer download from the Web
        /// <summary>
        /// Defines the <see cref="NavigationEvent" />
        /// </summary>
        public event EventHandler<NavigationEventArgs> NavigationEvent;

        /// <summary>
        /// Imported Clear Cookies function
        /// </summary>
        /// <param name="hInternet"></param>
        /// <param name="dwOption"></param>
        /// <param name="lpBuffer"></param>
        /// <param name="dwBufferLength"></param>
        /// <returns></returns>
        [DllImport("wininet.dll", EntryPoint = "InternetSetOption", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool InternetSetOption(int hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);

        [DllImport("urlmon.dll", CharSet = CharSet.Auto, ExactSpelling = false, SetLastError = true)]
        public static extern int URLDownloadToFile([MarshalAs(UnmanagedType.IUnknown)]object callerPointer,
            [MarshalAs(UnmanagedType.LPWStr)] string url,
            [MarshalAs(UnmanagedType.LPWStr)] string filePathWithName,
            int reserved, IntPtr callBack);

        /// <summary>
        /// Builds the window, wires disposal on close and resets the download flag.
        /// </summary>
        public Browser_Dialog()
        {
            InitializeComponent();

            // Subscribed so the native browser control is released when the window closes.
            Closing += OnClosingHandler;

            HaveDownload = false;

            // Obtain the underlying IWebBrowser2 of the browser control and
            // suppress its script error dialogs, once its first document exists
            TheWebBrowser.Navigated += (sender, e) =>
            {
                // Navigated fires on every completed navigation, so myWebBrowser2 is looked up
                // again and replaced each time.
                var serviceProvider = (IServiceProvider)TheWebBrowser.Document;

                var serviceGuid = SID_SWebBrowserApp;
                var iid = typeof(SHDocVw.IWebBrowser2).GUID;
                myWebBrowser2 = (SHDocVw.IWebBrowser2)serviceProvider.QueryService(ref serviceGuid, ref iid);
                // Silent mode keeps the native browser from opening its own dialogs over this
                // window.
                myWebBrowser2.Silent = true;
            };
        }

        /// <summary>
        /// The ClearCookies
        /// </summary>
        /// <returns>The <see cref="bool"/></returns>
        public static bool ClearCookies()
        {
            // The unsafe block allows the address of the local option value to be passed to the
            // native call.
            unsafe
            {
                int option = 3; /* INTERNET_SUPPRESS_COOKIE_PERSIST */
                int optionPtr = 81; /* INTERNET_OPTION_SUPPRESS_BEHAVIOR */
                // The pointer is valid only for the duration of this call, and sizeof(int) tells
                // the API that four bytes are read.
                return InternetSetOption(0, optionPtr, new IntPtr(&option), sizeof(int));
            }
        }

        private void OnClosingHandler(object sender, CancelEventArgs e)
        {
            // Disposing here means the browser cannot be used again once the window has started
            // closing.
            TheWebBrowser.Dispose();
        }

        private void QuitButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public void SetBrowserSource(Uri source)
        {
            TheWebBrowser.Source = source;
        }

        public void Navigate(string urlstring)
        {
            TheWebBrowser.Navigate(urlstring);
        }

        /// <summary>
        /// Runs before each navigation and can cancel it by setting e.Cancel.
        /// </summary>
        private void webBrowser_Navigating(object sender, NavigatingCancelEventArgs e)
        {
            // Passes the new Browser URL for handling other UI actions

            string urlname = e.Uri != null ? " " + e.Uri?.ToString() : "";
            // The CancelURL check sits inside this block, so it applies only while a
            // NavigationEvent handler is attached.
            if (!string.IsNullOrEmpty(urlname) && NavigationEvent != null)
            {
                NavigationEventArgs e1 = new NavigationEventArgs();
                e1.UrlString = e.Uri != null ? e.Uri.ToString() : "";

                // Any URL that begins with CancelURL matches, including longer ones with extra
                // path or query text.
                if (!string.IsNullOrEmpty(CancelURL) && !string.IsNullOrEmpty(e1.UrlString) && e1.UrlString.StartsWith(CancelURL))
                {
                    e.Cancel = true;
                    myWebBrowser2?.Stop();
                }

                // Listeners are told about the URL even when the navigation was just cancelled.
                NavigationEvent(this, e1);
            }

            // detecting a zip file
            if (!string.IsNullOrEmpty(FileToDownload))
            {
                // The pattern is not anchored, so a URL ending in "setup.exe?x=1" also matches.
                if (urlname.Contains(FileToDownload) || Regex.IsMatch(urlname, ".*\\.(?:msi|exe|dmg|zip)"))
                {
                    e.Cancel = true;
                    myWebBrowser2?.Stop();

                    // Read once here and used to center both the warning dialog and the progress
                    // dialog on the primary display.
                    DisplayMode primDisplayMode = DisplayManager.PrimaryDisplay.CurrentDisplayMode;
                    // error check if zip file is NOT one we are looking for
                    if (!urlname.Contains(FileToDownload))
                    {
                        var warningDialog = new CustomizableDialog();

                        int idx = urlname.LastIndexOf("/");
                        // For a URL ending in "/dir/setup.msi", the text after the last slash,
                        // "setup.msi", is kept.
                        string path = urlname.Substring(idx > 0 ? idx + 1 : idx);
                        warningDialog.Focusable = true;

                        warningDialog.Dialog_Title.Content = LocalizedString.GetStringResource("Download");
                        warningDialog.Dialog_Alert1.Text = LocalizedString.GetStringResource("YouAreAttempingToDownloadAnInstallerThatIsNotFlashMediaLiveEncoder3Period2Period");
                        warningDialog.Dialog_Alert2.Text = "";
                        warningDialog.Alert_Stack.Visibility = Visibility.Visible;
                        warningDialog.Dialog_Message.Text = LocalizedString.GetStringResource("WouldYouLikeToContinueQmark");
                        warningDialog.Button_1.Content = LocalizedString.GetStringResource("No001");
                        warningDialog.Button_2.Content = LocalizedString.GetStringResource("Continue");

                        warningDialog.Button_1.IsCancel = true;
                        warningDialog.Button_2.IsDefault = true;

                        // Continue closes the warning by setting DialogResult true on the window
                        // that contains the button.
                        warningDialog.Button_2.Click += (zender, ee) =>
                        {
                            ControlsHelper.FindSpecificParentOrTemplatedParentAndDoAction<Window>((FrameworkElement)zender, (Window window) =>
                            {
                                window.DialogResult = true;
                            }) ;
                        };
                        warningDialog.Width = 315;
                        warningDialog.Height = 190;
                        warningDialog.Width = 315;
                        warningDialog.Height = 190;
                        warningDialog.WindowStartupLocation = WindowStartupLocation.Manual;
                        // Centering example: a display with Left 0 and Width 1920 gives 0 + 960 -
                        // 157.5 = 802.5.
                        warningDialog.Left = (primDisplayMode.Left) + (primDisplayMode.Width / 2) - (warningDialog.Width / 2);
                        warningDialog.Top = (primDisplayMode.Top) + (primDisplayMode.Height / 2) - (warningDialog.Height / 2);

                        // ShowDialog blocks until the user picks a button; No is the cancel button
                        // and yields false.
                        bool? bResult = warningDialog.ShowDialog();
                        if (bResult == false)
                        {
                            HaveDownload = false;
                            // Declining leaves the navigation cancelled and starts no download.
                            return;
                        }
                        else
                        {
                            // From here on the linked file's name replaces the one that was
                            // expected.
                            FileToDownload = Path.GetFileName(path);
                        }
                    }
                   
                    using RegistryKey ieKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Internet Explorer", true);
                    // If the key or the value is missing, nothing is downloaded and the window
                    // stays open.
                    string instDir = ieKey?.GetValue("Download Directory") as string;
                    if (instDir != null)
                    {
                        // Trimming the separator lets the prefix test below add exactly one
                        // separator.
                        string fullDir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(instDir));
                        string targetFile = Path.GetFullPath(Path.Combine(fullDir, FileToDownload));
                        // A name such as "..\x.exe" resolves outside the download directory, fails
                        // this test, and is not downloaded.
                        if (!targetFile.StartsWith(fullDir + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        {
                            HaveDownload = false;
                            return;
                        }

                        WebClient client = new WebClient();
                        client.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Completed);
                        client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                        // The download runs in the background while this handler returns; progress
                        // and completion arrive through the two handlers.
                        client.DownloadFileAsync(new Uri(urlname), targetFile);

                        // The progress dialog is created after the download starts and shown
                        // without blocking, owned by this window.
                        progressdialog = new ProgressDialog();
                        progressdialog.Width = 400;
                        progressdialog.WindowStartupLocation = WindowStartupLocation.Manual;
                        progressdialog.Left = (primDisplayMode.Left) + (primDisplayMode.Width / 2) - (progressdialog.Width / 2);
                        progressdialog.Top = (primDisplayMode.Top) + (primDisplayMode.Height / 2) - (progressdialog.Height / 2);
                        progressdialog.Owner = this;
                        progressdialog.Title = LocalizedString.GetStringResource("Downloading");
                        progressdialog.Message = LocalizedString.GetStringResource("Downloading") + " \"" + FileToDownload + "\"";
                        progressdialog.ProgressVisibility = Visibility.Visible;
                        // Hiding Cancel leaves no way to stop the download from this dialog.
                        progressdialog.CancelButton.Visibility = Visibility.Hidden;
                        progressdialog.Topmost = true;
                        progressdialog.Show();
                    }
                }
            }
        }

        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Forwards WebClient's percentage (0 to 100) to the dialog.
            progressdialog.Percent = e.ProgressPercentage;
        }

        private void Completed(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            ((WebClient)sender).Dispose();
            // If no progress dialog exists, the window is left open and HaveDownload is not
            // updated.
            if (progressdialog != null)
            {
                progressdialog.Close();
                // Clearing the field makes any later completion call do nothing.
                progressdialog = null;
                // HaveDownload is true only when the download neither failed nor was cancelled.
                HaveDownload = e.Error == null && !e.Cancelled;
                // it is better to delay this action for a short time to make the user aware
                Thread.Sleep(500);
                // Closing ends the dialog so the caller can act on HaveDownload and
                // FileToDownload.
                Close();
            }
        }
    }
}
