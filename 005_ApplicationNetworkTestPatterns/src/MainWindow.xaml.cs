/*
 * Publishes still test patterns as a network NDI video source, along with a continuous
 * four-channel test tone, from a WPF window. The constructor checks a registry permission, claims
 * one of eight instance numbers, creates the NDI sender and audio thread, and then lists embedded
 * `.yuv.gz` patterns (each with a matching PNG icon) followed by the user's own PNG files.
 * Choosing a pattern rebuilds the shared `videoFrame` and its native buffer under `messageLockObj`
 * and sends it. A one-second timer re-sends that frame, while the audio thread sends one fixed
 * tone buffer in a loop. Closing stops the timer and thread before the buffer and sender are
 * released.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Windows;
using System.Text;
using System.Diagnostics;
using NewTek;
using System.Timers;
using System.ComponentModel;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using System.Drawing.Imaging;
using System.Drawing;
using System.Linq;
using System.IO.Compression;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Runtime.CompilerServices;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using Application_Network_TestPatterns.Properties;


namespace Application_Network_TestPatterns
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Static lock guarding `bufferPtr` and `videoFrame`, so a timer-thread send never sees a
        /// frame that is being freed, reallocated or only partly filled. `Monitor` is re-entrant,
        /// so callers already holding it may still call `CreateMessage` and `SendMessage`.
        /// </summary>
        private static readonly object messageLockObj = new object();
        public ObservableCollection<TestPattern> TestPatterns { get; private set; }

        private string WindowName = "Test Patterns";
        /// <summary>
        /// Sine amplitude multipliers picked by `VolumeCombo`'s index; the last entry, 0.0,
        /// produces silence.
        /// </summary>
        private double[] Volumes = new double[]
        {
            10.0,
            5.011872336,
            1.995262315,
            1.0,
            0.630957344,
            0.251188643,
            0.1,
            0.063095734,
            0.003981072,
            0.0,
        };
        private struct FR_ratios
        {
            public int FramerateNumerator;
            public int FramerateDenominator;
        }
        /// <summary>
        /// Frame rates picked by `OutputVideoFormatCombo`'s index, stored as numerator/denominator
        /// pairs; for example, index 1 gives 60000/1001, about 59.94 frames per second.
        /// </summary>
        private FR_ratios[] Framerate_ratios = new FR_ratios[]
        {
            new FR_ratios(){
                FramerateNumerator = 60000,
                FramerateDenominator = 1000,
            },
            new FR_ratios(){
                FramerateNumerator = 60000,
                FramerateDenominator = 1001,
            },
            new FR_ratios(){
                FramerateNumerator = 50000,
                FramerateDenominator = 1000,
            },
            new FR_ratios(){
                FramerateNumerator = 30000,
                FramerateDenominator = 1000,
            },
            new FR_ratios(){
                FramerateNumerator = 30000,
                FramerateDenominator = 1001,
            },
            new FR_ratios(){
                FramerateNumerator = 25000,
                FramerateDenominator = 1000,
            },
            new FR_ratios(){
                FramerateNumerator = 24000,
                FramerateDenominator = 1000,
            },
            new FR_ratios(){
                FramerateNumerator = 24000,
                FramerateDenominator = 1001,
            },
        };
        /// <summary>
        /// True until the constructor has restored its saved combo selections, so the change
        /// handlers do not overwrite settings with intermediate values.
        /// </summary>
        private bool _initializing = true;
        private Dictionary<string, string> YuvResources = new Dictionary<string, string>();
        private IntPtr bufferPtr = IntPtr.Zero;
        private IntPtr sendInstancePtr = IntPtr.Zero;
        /// <summary>
        /// Size of every built-in pattern: packed UYVY at 2 bytes per pixel, so 3840 bytes per line
        /// and 1920 × 1080 × 2 = 4,147,200 bytes per frame.
        /// </summary>
        private const int xres = 1920;
        private const int yres = 1080;
        private const int stride = xres * 2;
        private const int bufferSize = xres * yres * 2;
        /// <summary>
        /// Kept open for the window's life so that the named event, and with it this instance
        /// number, stays claimed.
        /// </summary>
        private EventWaitHandle uniqueHandle = null;
        /// <summary>
        /// Instance number from 1 to 8; 0 means no free name was found.
        /// </summary>
        private int instance = 0;
        private System.Timers.Timer _timer = null;
        private IntPtr audioBufferPtr = IntPtr.Zero;
        private const int numAudioChannels = 4;
        private const int audioSampleRate = 48000;
        /// <summary>
        /// Frame last built by `CreateMessage`; both a pattern change and the timer send it.
        /// </summary>
        private NDIlib.video_frame_v2_t videoFrame;
        private int audioStride = 0;
        private int audioNumSamples = 0;
        /// <summary>
        /// Set by `window_Closing` to end the audio loop.
        /// </summary>
        private bool exitThread = false;
        private Thread audioThread = null;


        public MainWindow()
        {
            // `GetValue` yields the default 1 when the value is absent and null when the key is
            // absent, and a non-integer gives null after the `as`. So only a stored integer other
            // than 1 disables the app.
            object nisEnabled = Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\NDI\\Permissions", "app.testpatterns", 1);
            int? result = nisEnabled as int?;
            if (result.HasValue)
            {
                if (result != 1)
                {
                    MessageBox.Show("This application is disabled.\n\nPlease contact your administrator.");
                    Close();
                    return;
                }
            }

            try
            {
                // Opened only to detect an unreadable per-user config; the catch deletes the file
                // it names, ignoring any failure, before the settings below are read.
                var config = System.Configuration.ConfigurationManager.OpenExeConfiguration(System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);
            }

            catch (System.Configuration.ConfigurationErrorsException ce)
            {
                if (System.IO.File.Exists(ce.Filename))
                {
                    try
                    {
                        System.IO.File.Delete(ce.Filename);
                    }

                    catch
                    {

                    }
                }

            }

            // Tries names 1 to 8. `createdNew` is true only when no other process holds that name,
            // so the first unclaimed number is taken. If all eight exist, `instance` stays 0.
            for (int i = 1; i < 9; i++)
            {
                string instanceName = string.Format("NDITestPatternsInstance{0}", i);
                bool createdNew = false;
                try
                {
                    uniqueHandle = new EventWaitHandle(false, EventResetMode.AutoReset, instanceName, out createdNew);
                    if (createdNew)
                    {
                        instance = i;
                        break;
                    }
                }
                catch
                {
                }
            }

            if (instance == 0)
            {
                MessageBox.Show("Too many instances currently running.", WindowName);
                Close();
                return;
            }

            // The first instance keeps the plain title; instance 3, for example, becomes "Test
            // Patterns 3".
            if (instance > 1)
                WindowName += string.Format(" {0}", instance);

            Title = WindowName;


            TestPatterns = new ObservableCollection<TestPattern> ();

            // `InitNDI` relies on `instance` for the source name, so it must follow the instance
            // search.
            InitNDI();
            InitializeComponent();

            var workingArea = SystemParameters.WorkArea;
            this.MaxHeight = workingArea.Height;


            // Create our collection of resources
            var resourceNames = new List<string>();
            // Only compressed YUV resources become built-in patterns; their PNG icons are paired
            // in the next loop.
            foreach (var rn in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                if (rn.ToLower().EndsWith(".yuv.gz", StringComparison.InvariantCultureIgnoreCase))
                    resourceNames.Add(rn);
            }
            //Make sure they are in alphabetical order
            resourceNames.Sort();

            foreach (var rn in resourceNames)
            {
                // Derives the icon name. For example, "A.B.Bars.yuv.gz" loses its suffix to give
                // "A.B.Bars", then everything up to the last dot to give "Bars", which becomes the
                // display name and pairs with a resource ending ".Bars.png". A dot at index 0 or 1
                // is left unstripped.
                int ispecial = rn.LastIndexOf(".yuv.gz", StringComparison.InvariantCultureIgnoreCase);

                var pngName = rn.Remove(ispecial);

                int i = pngName.LastIndexOf('.');
                if (i > 1)
                    pngName = pngName.Remove(0, i + 1);

                if (string.IsNullOrEmpty(pngName))
                    continue;

                var displayName = pngName;
                pngName += ".png";

                // Takes the first matching PNG resource only. A pattern with no PNG, or whose PNG
                // fails to decode, is never added.
                foreach (var rnPng in Assembly.GetExecutingAssembly().GetManifestResourceNames())
                {
                    if (!rnPng.ToLower().EndsWith("." + pngName, StringComparison.InvariantCultureIgnoreCase))
                        continue;

                    try
                    {
                        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(rnPng))
                        {
                            var newPattern = new TestPattern();
                            newPattern.DisplayName = displayName;
                            newPattern.YuvResource = rn;
                            newPattern.IsUserPattern = false;
                            // `OnLoad` decodes the image now, so the stream can be disposed at the
                            // end of the `using` block.
                            newPattern.Icon = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                            TestPatterns.Add(newPattern);
                        }
                    }
                    catch
                    {
                    }

                    break;
                }
            }


            // User patterns are appended after all built-in ones.
            LoadUserPatterns();


            // Restores the last pattern by display name; with duplicate names the first match
            // wins, and an unknown or empty name falls back to index 0.
            string s = Properties.Settings.Default["LastSelectedPattern"] as string;

            int selected = 0;
            if (!string.IsNullOrEmpty(s))
            {
                for (int i = 0; i < TestPatterns.Count; i++)
                {
                    if (TestPatterns[i].DisplayName != s)
                        continue;

                    selected = i;
                    break;
                }
            }

            // The stored index is clamped into the table range, so a bad setting cannot index past
            // `Framerate_ratios`.
            int val = Math.Max(0, Math.Min(Framerate_ratios.Length - 1, (int)Properties.Settings.Default["OutputVideoFormat"]));
            // The format combo is set before the pattern list. Setting `PatternListBox`'s
            // selection sends the first frame right away, and `CreateMessage` reads its rate from
            // this combo.
            OutputVideoFormatCombo.SelectedIndex = val;
            PatternListBox.SelectedIndex = selected;

            int volume = Math.Max(0, Math.Min(Volumes.Length - 1, (int)Properties.Settings.Default["Volume"]));
            // Cleared before the volume combo is set, so `VolumeChanged` runs once and refills the
            // tone buffer; `OutputFormatChanged` was suppressed above because the pattern had not
            // been chosen yet.
            _initializing = false;
            VolumeCombo.SelectedIndex = volume;
            PatternListBox.Focus();

            // Re-sends the current frame every 1000 ms on a thread-pool thread, so the source
            // keeps producing frames without new selections.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += _timer_Elapsed;
            _timer.Start();    
        }

        /// <summary>
        /// Adds every PNG under the per-user folder, including subfolders, as a user pattern. For
        /// these entries `YuvResource` holds the PNG file path, not a resource name. If the folder
        /// cannot be created, no user patterns load.
        /// </summary>
        private void LoadUserPatterns()
        {
            var userFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\NDI\TestPatterns\User\";
            if (!Directory.Exists(userFolder))
            {
                try
                {
                    Directory.CreateDirectory(userFolder);
                }
                catch { return; }
            }

            foreach (var s in Directory.GetFiles(userFolder, "*.png", SearchOption.AllDirectories))
            {
                var newPattern = new TestPattern();
                newPattern.DisplayName = Path.GetFileNameWithoutExtension(s);
                newPattern.YuvResource = s;
                newPattern.IsUserPattern = true;
                if (File.Exists(s))
                {
                    newPattern.Icon = BitmapFrame.Create(new Uri(s), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    TestPatterns.Add(newPattern);
                }
            }
        }

        public void OnHelpClicked(object sender, RoutedEventArgs e)
        {
            HelpLauncher.LaunchNdiHelp("/TestPatternsLearnButton");
        }

        /// <summary>
        /// Stopping the timer first keeps it from sending while the window tears down;
        /// `window_Closing` stops it as well.
        /// </summary>
        public void OnCloseClicked(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            this.Close();
        }

        /// <summary>
        /// The clicked button's `Tag` carries its pattern. If that pattern is selected, selection
        /// moves to the previous entry (or to -1, none, for the first), and the selection handler
        /// outputs the new choice. The file deletion then ignores any failure.
        /// </summary>
        public void OnDeleteClicked(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            if (b == null)
                return;

            var p = b.Tag as TestPattern;
            if (p == null)
                return;

            var i = TestPatterns.IndexOf(p);
            if (PatternListBox.SelectedIndex == i)
                PatternListBox.SelectedIndex = i - 1;

            TestPatterns.Remove(p);

            try
            {
                File.Delete(p.YuvResource);
            }
            catch
            {
            }
        }

        public void OnMinimizeClicked(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Keeps `Max_Toggle_Button`'s checked state matching the window state.
        /// </summary>
        public void OnMaxiClicked(object sender, RoutedEventArgs e)
        {
            if (WindowState == WindowState.Normal)
            {
                WindowState = WindowState.Maximized;
                Max_Toggle_Button.IsChecked = true;
            }
            else
            {
                WindowState = WindowState.Normal;
                Max_Toggle_Button.IsChecked = false;
            }
        }


        public void OnUrlClicked(object sender, RoutedEventArgs e)
        {
            string target = "http://ndi.tv";
            try
            {
                System.Diagnostics.Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch
            {
            }
        }


        // This lets us move the window by clicking and draggin on the header grid
        private void Header_grid_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A double-click toggles maximize in the same way as `OnMaxiClicked`; a single press
            // starts a window drag.
            if (e.ClickCount == 2)
            {
                if (WindowState == WindowState.Normal)
                {
                    WindowState = WindowState.Maximized;
                    Max_Toggle_Button.IsChecked = true;
                }
                else
                {
                    WindowState = WindowState.Normal;
                    Max_Toggle_Button.IsChecked = false;
                }
            }
            else
                this.DragMove();
        }

        // For visiting the NewTek store online
        private void VisitNewTekStore(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://store.newtek.com");
        }


        // Convert a .NET string to an array of bytes, and include the terminating
        // zero.
        private static IntPtr StringToUtf8(string managedString)
        {
            int len = Encoding.UTF8.GetByteCount(managedString);
            // One byte beyond the encoded length stays zero and acts as the terminator; "Test
            // Pattern 2", for example, is 14 bytes and allocates 15.
            byte[] buffer = new byte[len + 1];

            Encoding.UTF8.GetBytes(managedString, 0, managedString.Length, buffer, 0);

            IntPtr nativeUtf8 = Marshal.AllocHGlobal(buffer.Length);
            Marshal.Copy(buffer, 0, nativeUtf8, buffer.Length);
            return nativeUtf8;
        }

        // Convert a sequence of UTF8 bytes to a .NET string
        private static String Utf8ToString(IntPtr nativeUtf8, uint? length = null)
        {
            // With no length given, bytes are counted up to the first zero, which is not copied.
            uint len = 0;

            if (length != null)
                len = length.Value;
            else
                while (Marshal.ReadByte(nativeUtf8, (int)len) != 0) len++;

            byte[] buffer = new byte[len];

            // copy to the managed buffer
            Marshal.Copy(nativeUtf8, buffer, 0, buffer.Length);

            // UTF8 decode to String
            return Encoding.UTF8.GetString(buffer);
        }


        /// <summary>
        /// Creates the NDI sender named "Test Pattern", with " n" added for instances above 1.
        /// Because both `clock_video` and `clock_audio` are set, the NDI SDK paces send calls to
        /// real time, which keeps the audio loop from spinning. On failure, `sendInstancePtr` stays
        /// zero, every send path returns early, and no audio thread starts.
        /// </summary>
        private void InitNDI()
        {
            string nameStr;

            nameStr = "Test Pattern";
            if (instance > 1) nameStr += string.Format(" {0}", instance);

            IntPtr ndiName = StringToUtf8(nameStr);
            IntPtr groups = IntPtr.Zero;

            NDIlib.initialize();

            // Create a new sender
            NDIlib.send_create_t sendCreate = new NDIlib.send_create_t()
            {
                p_ndi_name = ndiName,
                p_groups = groups,
                clock_video = true,
                clock_audio = true
            };

            // The name buffer is freed right after this call.
            sendInstancePtr = NDIlib.send_create(ref sendCreate);

            // free the strings we allocated
            Marshal.FreeHGlobal(ndiName);
            Marshal.FreeHGlobal(groups);

            // did it succeed?
            if (sendInstancePtr == IntPtr.Zero)
            {
                Console.WriteLine("Failed to create send instance");
            }
            else
            {
                InitAudio();
            }
}

        /// <summary>
        /// Allocates one planar float buffer: 48 samples per ms × 100 = 4800 samples (100 ms at 48
        /// kHz). Each channel takes 4800 × 4 = 19,200 bytes, so all four take 76,800. The buffer is
        /// filled before the thread starts, so the first send already carries the tone.
        /// </summary>
        private void InitAudio()
        {
            const double samplesPerMillisecond = 48;
            audioNumSamples = (int)samplesPerMillisecond * 100; // 100 ms
            audioStride = audioNumSamples * sizeof(float);
            audioBufferPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(numAudioChannels * audioStride);

            FillAudioBuffer();

            audioThread = new Thread(AudioThreadProc);
            audioThread.IsBackground = true;
            audioThread.Name = "NdiTestPatternAudioThread";
            audioThread.Start();
        }

        /// <summary>
        /// Writes one sine into every channel at the saved volume. `VolumeChanged` therefore saves
        /// the setting before calling here.
        /// </summary>
        private void FillAudioBuffer()
        {
            if (audioBufferPtr == IntPtr.Zero)
                return;

            int volume = Math.Max(0, Math.Min(Volumes.Length - 1, (int)Properties.Settings.Default["Volume"]));
            var amplitude = Volumes[volume];

            const double audioFrequency = 48;

            float[] audioCh = new float[audioNumSamples];

            int frequencyCounter = 0;
            for(int sample = 0; sample < audioNumSamples; ++sample)
            {
                // Dividing by 48 makes one cycle span 48 samples, which at 48 kHz is a 1 kHz tone.
                // The 4800-sample buffer holds exactly 100 whole cycles, so repeating it has no
                // seam.
                var currentSample = frequencyCounter++ / audioFrequency;
                audioCh[sample] = (float)(Math.Sin(2 * Math.PI * currentSample) * amplitude);
            }

            // Copy the same data into each channel.  If you didn't want the other channels,
            // you could set numAudioChannels to 1 and it would still run.
            for (int ch = 0; ch < numAudioChannels; ++ch)
            {
                // Channel `ch` starts `ch` × `audioStride` bytes in, matching the
                // `channel_stride_in_bytes` given to NDI.
                IntPtr pChannel = new IntPtr(audioBufferPtr.ToInt64() + (ch * audioStride));
                Marshal.Copy(audioCh, 0, pChannel, audioNumSamples);
            }
        }

        /// <summary>
        /// Sends the same buffer repeatedly, with NDI synthesizing timecodes, until `exitThread` is
        /// set. It returns at once if audio setup did not complete.
        /// </summary>
        private void AudioThreadProc()
        {
            if (audioBufferPtr == IntPtr.Zero || sendInstancePtr == IntPtr.Zero || audioStride == 0 || audioNumSamples == 0)
                return;

            NDIlib.audio_frame_v2_t audioFrame = new NDIlib.audio_frame_v2_t
            {
                sample_rate = audioSampleRate,
                no_channels = numAudioChannels,
                no_samples = audioNumSamples,
                timecode = NDIlib.send_timecode_synthesize,
                p_data = audioBufferPtr,
                channel_stride_in_bytes = audioStride
            };

            while (!exitThread && sendInstancePtr != IntPtr.Zero)
            {
                NDIlib.send_send_audio_v2(sendInstancePtr, ref audioFrame);
            }
        }

        /// <summary>
        /// Frees the previous frame buffer and allocates a new one sized for `xres` × `yres`, then
        /// rebuilds `videoFrame` around it. Its contents are undefined until the caller fills them,
        /// which is why callers hold `messageLockObj` from here until the send. The parameters
        /// shadow the 1920×1080 constants.
        /// </summary>
        private bool CreateMessage(int xres, int yres, bool alpha = false)
        {
            if (sendInstancePtr == IntPtr.Zero)
                return false;

            lock (messageLockObj)
            {
                if (bufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(bufferPtr);
                    bufferPtr = IntPtr.Zero;
                }

                if (sendInstancePtr == IntPtr.Zero)
                    return false;

                // Used only while `OutputVideoFormatCombo` does not exist yet.
                var fr_n = 30000;
                var fr_d = 1001;
                if (OutputVideoFormatCombo != null)
                {
                    int val = Math.Max(0, Math.Min(Framerate_ratios.Length - 1, OutputVideoFormatCombo.SelectedIndex));
                    fr_n = Framerate_ratios[val].FramerateNumerator;
                    fr_d = Framerate_ratios[val].FramerateDenominator;
                }

                // UYVY uses 2 bytes per pixel; alpha adds a one-byte-per-pixel plane after it. For
                // 1920×1080 that is 4,147,200 bytes, plus 2,073,600 with alpha.
                int stride = xres * 2;
                int bufferSize = yres * stride;
                if (alpha)
                    bufferSize += xres * yres;

                bufferPtr = Marshal.AllocHGlobal(bufferSize);

                videoFrame = new NDIlib.video_frame_v2_t()
                {
                    xres = xres,
                    yres = yres,
                    FourCC = alpha ? NDIlib.FourCC_type_e.FourCC_type_UYVA : NDIlib.FourCC_type_e.FourCC_type_UYVY,

                    frame_rate_N = fr_n,
                    frame_rate_D = fr_d,

                    picture_aspect_ratio = (xres == 720 && yres < 577 && yres > 479) ? 4.0f / 3.0f : ((float)xres / (float)yres),

                    frame_format_type = NDIlib.frame_format_type_e.frame_format_type_progressive,

                    timecode = 0,

                    p_data = bufferPtr,

                    line_stride_in_bytes = stride,
                };
            }
            return bufferPtr != IntPtr.Zero;
        }

        /// <summary>
        /// The lock stops `CreateMessage` from freeing or replacing the buffer while this send is
        /// in progress; both the UI thread and the timer thread call here.
        /// </summary>
        private void SendMessage()
        {
            if (sendInstancePtr == IntPtr.Zero)
                return;

            lock (messageLockObj)
            {
                NDIlib.send_send_video_v2(sendInstancePtr, ref videoFrame);
            }
        }


        /// <summary>
        /// Builds a 1920×1080 UYVY frame from a gzip resource and sends it, all under one lock
        /// hold, so the timer never sends the new buffer half-filled.
        /// </summary>
        private void OutputResource(string patternName)
        {
            lock (messageLockObj)
            {
                if (CreateMessage(xres, yres) == false)
                    return;

                try
                {
                    // `ints` serves as the read buffer and then as the final frame; exactly
                    // `bufferSize` bytes go to native memory, and any decompressed data beyond
                    // that is dropped.
                    byte[] ints = new byte[bufferSize];
                    using (System.IO.Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(patternName))
                    using (GZipStream gzip = new GZipStream(s, CompressionMode.Decompress))


                    using (MemoryStream memory = new MemoryStream())
                    {
                        int count = 0;
                        do
                        {
                            count = gzip.Read(ints, 0, bufferSize);
                            if (count > 0)
                            {
                                memory.Write(ints, 0, count);
                            }
                        } while (count > 0);
                        Array.Copy(memory.GetBuffer(), ints, Math.Min(memory.Length, bufferSize));
                    }


                    System.Runtime.InteropServices.Marshal.Copy(ints, 0, bufferPtr, (int)ints.Length);

                    SendMessage();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Imports any supported image as a PNG in the user folder, keeping its base name; for
        /// example, "logo.jpg" becomes "logo.png". The new pattern is added and selected, which
        /// outputs it.
        /// </summary>
        public void OnAddPatternClicked(object sender, RoutedEventArgs e)
        {
            var userFolder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) + @"\NDI\TestPatterns\User\";
            if (!Directory.Exists(userFolder))
            {
                try
                {
                    Directory.CreateDirectory(userFolder);
                }
                catch { return; }
            }

            bool overwrite = false;

            var d = new OpenFileDialog();
            d.InitialDirectory = Settings.Default["LastImportDir"] as string;
            d.Filter = "All Images|*.bmp;*.jpg;*.jpeg;*.jpe;*.jif;*.jfif;*.jfi;*.tif;*.tiff;*.png|BMP images|*.bmp|JPEG images|*.jpg; *.jpeg; *.jpe; *.jif; *.jfif; *.jfi|PNG images|*.png|TIFF images|*.tiff; *.tif";

            if (d.ShowDialog() == true)
            {
                Settings.Default["LastImportDir"] = Path.GetDirectoryName(d.FileName);
                Settings.Default.Save();

                // import
                string s = d.FileName;
                string p = Path.Combine(userFolder, Path.GetFileName(s));
                p = Path.ChangeExtension(p, ".png");

                try
                {
                    // Converting to 32-bpp ARGB gives PNG output a single pixel format whatever
                    // the source type.
                    using var img = (Bitmap)System.Drawing.Image.FromFile(s, true);
                    if (img == null)
                    {
                        MessageBox.Show(string.Format("Failed to load {0}", Path.GetFileName(s)));
                        return;
                    }

                    using var img2 = img.Clone(new Rectangle(0,0, img.Width, img.Height), PixelFormat.Format32bppArgb);

                    // Cancelling the overwrite prompt returns before anything is saved or the list
                    // changes.
                    if (File.Exists(p))
                    {
                        overwrite = true;
                        if (MessageBox.Show((Window)this, "Overwrite existing file?", "File exists.", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        {
                            return;
                        }
                    }

                    img2.Save(p, ImageFormat.Png);

                }
                catch
                {
                    MessageBox.Show(string.Format("Failed to import {0}", Path.GetFileName(s)));
                    return;
                }


                // Drops the old list entry with the same path, moving selection off it first, so
                // the list does not hold two entries for one file.
                if (overwrite)
                {
                    foreach (var v in TestPatterns)
                    {
                        if (v.YuvResource != p)
                            continue;

                        var i = TestPatterns.IndexOf(v);
                        if (PatternListBox.SelectedIndex == i)
                            PatternListBox.SelectedIndex = i - 1;

                        TestPatterns.Remove(v);
                        break;
                    }
                }

                // now add the new pattern to the list
                var newPattern = new TestPattern();
                newPattern.DisplayName = Path.GetFileNameWithoutExtension(p);
                newPattern.YuvResource = p;
                newPattern.IsUserPattern = true;
                if (File.Exists(p))
                {
                    newPattern.Icon = BitmapFrame.Create(new Uri(p), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
                    TestPatterns.Add(newPattern);
                    PatternListBox.SelectedItem = newPattern;
                }


            }
        }

        /// <summary>
        /// Loads a user PNG, converts it to 32-bpp ARGB, and has `ProcessingFX` write it into a
        /// UYVA frame of the image's own size. GDI+ stores this format as B, G, R, A bytes in
        /// memory. Any failure is swallowed and nothing is sent.
        /// </summary>
        private void OutputUserPattern(TestPattern tp)
        {
            try
            {
                using var img = (Bitmap)System.Drawing.Image.FromFile(tp.YuvResource, true);
                if (img == null)
                    return;

                using var img2 = img.Clone(new Rectangle(0, 0, img.Width, img.Height), PixelFormat.Format32bppArgb);

                int w = img2.Width;
                int h = img2.Height;

                BitmapData img2Data = img2.LockBits(new Rectangle(0, 0, img2.Width, img2.Height), ImageLockMode.ReadOnly, img2.PixelFormat);

                int strideImage = img2Data.Stride;

                // Held as in OutputResource, so the timer cannot send between reallocating and
                // filling the buffer.
                lock (messageLockObj)
                {
                    if (CreateMessage(w, h, true))
                    {

                        int stride = w * 2;
                        // The second destination starts right after the UYVY plane, where
                        // `CreateMessage` reserved the alpha plane; for 1280×720, that offset is
                        // 720 × 2560 = 1,843,200 bytes.
                        int offsetY = h * stride;
                        IntPtr resultPtrY = (IntPtr)bufferPtr + offsetY;

                        ProcessingFX.color_conversion_bgra_uyvy(
                            img2Data.Scan0, strideImage,
                            bufferPtr, stride, resultPtrY,
                            w, w, h,
                            709);

                        SendMessage();
                    }
                }
                img2.UnlockBits(img2Data);
            }
            catch { }
        }

        /// <summary>
        /// Re-sends whatever `videoFrame` currently holds; it returns while no sender exists.
        /// </summary>
        private void _timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            if (sendInstancePtr == IntPtr.Zero)
                return;

            SendMessage();
        }

        /// <summary>
        /// A null selection, after a deletion clears it, sends nothing; the timer keeps re-sending
        /// the previous frame.
        /// </summary>
        private void PatternListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var tp = PatternListBox.SelectedItem as TestPattern;
            if (tp == null)
                return;

            PatternListBox.ScrollIntoView(PatternListBox.SelectedItem);
            if (tp.IsUserPattern)
            {
                OutputUserPattern(tp);
            }
            else
            {
                OutputResource(tp.YuvResource);
            }
            this.Title = WindowName + " - " + tp.DisplayName;
            Properties.Settings.Default["LastSelectedPattern"] = tp.DisplayName;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Ignored during construction and until the combo holds one item per `Volumes` entry. The
        /// setting is saved before the refill, which reads it back.
        /// </summary>
        private void VolumeChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || VolumeCombo.Items.Count != Volumes.Length)
                return;

            int val = Math.Max(0, Math.Min(Volumes.Length - 1, VolumeCombo.SelectedIndex));
            Properties.Settings.Default["Volume"] = val;
            Properties.Settings.Default.Save();

            FillAudioBuffer();
        }


        /// <summary>
        /// Same guards as `VolumeChanged`. The current pattern is rebuilt because `CreateMessage`
        /// reads the new rate from the combo; `ElementAtOrDefault` returns null when nothing is
        /// selected.
        /// </summary>
        private void OutputFormatChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_initializing || OutputVideoFormatCombo.Items.Count != Framerate_ratios.Length)
                return;

            int val = Math.Max(0, Math.Min(Framerate_ratios.Length - 1, OutputVideoFormatCombo.SelectedIndex));
            Properties.Settings.Default["OutputVideoFormat"] = val;
            Properties.Settings.Default.Save();

            var s = TestPatterns.ElementAtOrDefault(PatternListBox.SelectedIndex);
            if (s == null)
                return;

            if (s.IsUserPattern)
                OutputUserPattern(s);
            else
                OutputResource(s.YuvResource);
        }

        /// <summary>
        /// The audio thread must finish before `send_destroy`, because it sends through
        /// `sendInstancePtr`; the loop polls every 100 ms until the current send returns and the
        /// thread sees `exitThread`.
        /// </summary>
        private void window_Closing(object sender, CancelEventArgs e)
        {
            _timer.Stop();

            if (audioThread != null)
            {
                exitThread = true;

                while (audioThread.IsAlive)
                    Thread.Sleep(100);

                audioThread = null;
            }


            if (this.bufferPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(this.bufferPtr);
            NDIlib.send_destroy(sendInstancePtr);
            NDIlib.destroy();

            // Bounds are copied from `RestoreBounds` only when the window is minimized.
            if (WindowState == WindowState.Minimized)
            {
                var rc = RestoreBounds;
                Properties.Settings.Default.WindowLeft = (int)rc.Left;
                Properties.Settings.Default.WindowTop = (int)rc.Top;
                Properties.Settings.Default.WindowHeight = (int)rc.Height;
                Properties.Settings.Default.WindowWidth = (int)rc.Width;
            }


            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Runs once; it unsubscribes itself, then focuses the selected item's container when one
        /// has been generated.
        /// </summary>
        private void window_ContentRendered(object sender, EventArgs e)
        {
            this.ContentRendered -= window_ContentRendered;

            ListBoxItem lvi = (ListBoxItem)PatternListBox.ItemContainerGenerator.ContainerFromItem(PatternListBox.SelectedItem);
            if (lvi != null)
            {
                lvi.Focus();
            }
        }

        /// <summary>
        /// Returns the `AssemblyBuildNumber` attribute's value, or 0 when the attribute is missing.
        /// </summary>
        private static int GetBuildNumber()
        {
            int buildNumber = 0;

            Object[] attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyBuildNumber), false);

            if (attributes.Length > 0)
            {
                AssemblyBuildNumber build = attributes.First() as AssemblyBuildNumber;

                if (build != null)
                {
                    buildNumber = build.Value;
                }
            }
            return buildNumber;
        }
    }
}
