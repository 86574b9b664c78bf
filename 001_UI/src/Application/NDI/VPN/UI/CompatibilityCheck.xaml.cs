/*
 * Shows success or failure markers for H264 and HEVC encoding and decoding, plus two warnings, all
 * driven by the dialog's view model. Ten Visibility dependency properties are bound in the
 * constructor to boolean flags on the DataContext through BooleanToVisibilityConverter. Whenever
 * one of them changes, the shared static callback OnJoinPropertyChanged copies the new value onto
 * the matching named element from the XAML. The constructor first puts those elements into the
 * same states as the metadata defaults, because a dependency property's default value never raises
 * the change callback. The title bar drags the window, and the close button closes it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Common;

namespace Application.NDI.Bridge.UI.Views
{
    /// <summary>
    /// The encoder dialog's compatibility check: the GPU probe's results (CompatibilityCheckViewModel) shown through the
    /// ten visibilities below.
    /// </summary>
    public partial class CompatibilityCheckDialog : BaseDialog<CompatibilityCheckViewModel>
    {
        /// <summary>
        /// Success markers default to Visible, so each check shows as passed until the view model
        /// reports otherwise; every property sends its changes to OnJoinPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty H264EncodingSuccessVisibilityProperty = DependencyProperty.Register("H264EncodingSuccessVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Visible, OnJoinPropertyChanged));
        public static readonly DependencyProperty H264DecodingSuccessVisibilityProperty = DependencyProperty.Register("H264DecodingSuccessVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Visible, OnJoinPropertyChanged));
        public static readonly DependencyProperty HEVCEncodingSuccessVisibilityProperty = DependencyProperty.Register("HEVCEncodingSuccessVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Visible, OnJoinPropertyChanged));
        public static readonly DependencyProperty HEVCDecodingSuccessVisibilityProperty = DependencyProperty.Register("HEVCDecodingSuccessVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Visible, OnJoinPropertyChanged));

        /// <summary>
        /// Failure markers default to Collapsed, the opposite of their success partners, so each
        /// pair starts with exactly one marker shown.
        /// </summary>
        public static readonly DependencyProperty H264EncodingFailedVisibilityProperty = DependencyProperty.Register("H264EncodingFailedVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Collapsed, OnJoinPropertyChanged));
        public static readonly DependencyProperty H264DecodingFailedVisibilityProperty = DependencyProperty.Register("H264DecodingFailedVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Collapsed, OnJoinPropertyChanged));
        public static readonly DependencyProperty HEVCEncodingFailedVisibilityProperty = DependencyProperty.Register("HEVCEncodingFailedVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Collapsed, OnJoinPropertyChanged));
        public static readonly DependencyProperty HEVCDecodingFailedVisibilityProperty = DependencyProperty.Register("HEVCDecodingFailedVisibility", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Collapsed, OnJoinPropertyChanged));

        /// <summary>
        /// Both warnings start Collapsed and appear only once their bound flag turns true.
        /// </summary>
        public static readonly DependencyProperty NoCompatGpuProperty = DependencyProperty.Register("NoCompatGpu", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Collapsed, OnJoinPropertyChanged));
        public static readonly DependencyProperty NoHEVCCodecFoundProperty = DependencyProperty.Register("NoHEVCCodecFound", typeof(Visibility), typeof(CompatibilityCheckDialog), new PropertyMetadata(Visibility.Collapsed, OnJoinPropertyChanged));

        /// <summary>
        /// These CLR wrappers only call GetValue and SetValue; bindings and the change callback
        /// work on the dependency properties directly, so extra logic placed in a wrapper would not
        /// run for bound updates.
        /// </summary>
        public Visibility H264EncodingSuccessVisibility { get { return (Visibility)GetValue(H264EncodingSuccessVisibilityProperty); } set { SetValue(H264EncodingSuccessVisibilityProperty, value); } }
        public Visibility H264DecodingSuccessVisibility { get { return (Visibility)GetValue(H264DecodingSuccessVisibilityProperty); } set { SetValue(H264DecodingSuccessVisibilityProperty, value); } }
        public Visibility HEVCEncodingSuccessVisibility { get { return (Visibility)GetValue(HEVCEncodingSuccessVisibilityProperty); } set { SetValue(HEVCEncodingSuccessVisibilityProperty, value); } }
        public Visibility HEVCDecodingSuccessVisibility { get { return (Visibility)GetValue(HEVCDecodingSuccessVisibilityProperty); } set { SetValue(HEVCDecodingSuccessVisibilityProperty, value); } }

        public Visibility H264EncodingFailedVisibility { get { return (Visibility)GetValue(H264EncodingFailedVisibilityProperty); } set { SetValue(H264EncodingFailedVisibilityProperty, value); } }
        public Visibility H264DecodingFailedVisibility { get { return (Visibility)GetValue(H264DecodingFailedVisibilityProperty); } set { SetValue(H264DecodingFailedVisibilityProperty, value); } }
        public Visibility HEVCEncodingFailedVisibility { get { return (Visibility)GetValue(HEVCEncodingFailedVisibilityProperty); } set { SetValue(HEVCEncodingFailedVisibilityProperty, value); } }
        public Visibility HEVCDecodingFailedVisibility { get { return (Visibility)GetValue(HEVCDecodingFailedVisibilityProperty); } set { SetValue(HEVCDecodingFailedVisibilityProperty, value); } }

        public Visibility NoCompatGpu { get { return (Visibility)GetValue(NoCompatGpuProperty); } set { SetValue(NoCompatGpuProperty, value); } }
        public Visibility NoHEVCCodecFound { get { return (Visibility)GetValue(NoHEVCCodecFoundProperty); } set { SetValue(NoHEVCCodecFoundProperty, value); } }

        public CompatibilityCheckDialog()
        {
            // This must run first, because it creates the named elements (H264EncodeSuccess and
            // the rest) that the next lines and the callback write to; before it they are null.
            InitializeComponent();

            // Mirrors the Visible default of the four success properties. The callback fires only
            // on a change, so a flag that arrives as true maps to Visible, equals the default and
            // leaves the element untouched; these lines are what make it show.
            H264EncodeSuccess.Visibility = Visibility.Visible;
            H264DecodeSuccess.Visibility = Visibility.Visible;
            HEVCEncodeSuccess.Visibility = Visibility.Visible;
            HEVCDecodeSuccess.Visibility = Visibility.Visible;

            // Mirrors the Collapsed defaults of the failure and warning properties, for the same
            // reason.
            H264EncodeFailed.Visibility = Visibility.Collapsed;
            H264DecodeFailed.Visibility = Visibility.Collapsed;
            HEVCEncodeFailed.Visibility = Visibility.Collapsed;
            HEVCDecodeFailed.Visibility = Visibility.Collapsed;

            NoHEVCWarning.Visibility = Visibility.Collapsed;
            NoCompatibleGPUWarning.Visibility = Visibility.Collapsed;

            // Each visibility follows the view model's flag of the same name (without "Visibility").
            var visible = new BooleanToVisibilityConverter();
            foreach (var property in new[] { H264EncodingSuccessVisibilityProperty, H264DecodingSuccessVisibilityProperty, HEVCEncodingSuccessVisibilityProperty, HEVCDecodingSuccessVisibilityProperty,
                                             H264EncodingFailedVisibilityProperty, H264DecodingFailedVisibilityProperty, HEVCEncodingFailedVisibilityProperty, HEVCDecodingFailedVisibilityProperty,
                                             NoCompatGpuProperty, NoHEVCCodecFoundProperty })
            {
                // Example: H264EncodingFailedVisibility binds to the path "H264EncodingFailed",
                // while NoCompatGpu contains no "Visibility" and binds to "NoCompatGpu" unchanged.
                // The path resolves against the DataContext, and the converter maps true to
                // Visible and false to Collapsed.
                SetBinding(property, new Binding(property.Name.Replace("Visibility", string.Empty)) { Converter = visible });
            }
        }



        private void TitleBarHeaderRectangle_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove moves the window from the custom title bar; WPF accepts it only while the
            // left mouse button is pressed, which holds inside this MouseLeftButtonDown handler.
            DragMove();
        }

        /// <summary>
        /// Closes this dialog; each check opens a new one.
        /// </summary>
        private void WindowClose_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
            // Setting Handled to false lets the click keep routing.
            e.Handled = false;
        }

        /// <summary>
        /// Static because PropertyMetadata takes one callback shared by all ten properties; it
        /// receives the instance in sender and the changed property in e.Property, and writes
        /// e.NewValue straight to the matching element.
        /// </summary>
        private static void OnJoinPropertyChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Only CompatibilityCheckDialog instances are handled, and any other sender is ignored.
            // Values that are not a Visibility are ignored as well.
            if (sender is CompatibilityCheckDialog window)
            {
                // Two separate if-chains follow: this one covers the four HEVC markers, and the
                // second covers the H264 markers and both warnings. Each property is matched in at
                // most one chain, so an HEVC change passes through the second chain without
                // effect.
                if (e.Property == HEVCEncodingSuccessVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.HEVCEncodeSuccess.Visibility = visibility;
                    }
                }
                else if (e.Property == HEVCEncodingFailedVisibilityProperty)
                {
                    if(e.NewValue is Visibility visibility)
                    {
                        window.HEVCEncodeFailed.Visibility = visibility;
                    }

                }
                else if (e.Property == HEVCDecodingSuccessVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.HEVCDecodeSuccess.Visibility = visibility;
                    }
                }
                else if (e.Property == HEVCDecodingFailedVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.HEVCDecodeFailed.Visibility = visibility;
                    }
                }

                if (e.Property == H264EncodingSuccessVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.H264EncodeSuccess.Visibility = visibility;
                        // Returning here ends the callback once the element is updated; no code
                        // follows this chain.
                        return;
                    }
                }
                else if (e.Property == H264EncodingFailedVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.H264EncodeFailed.Visibility = visibility;
                        return;
                    }

                }
                else if (e.Property == H264DecodingSuccessVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.H264DecodeSuccess.Visibility = visibility;
                        return;
                    }
                }
                else if (e.Property == H264DecodingFailedVisibilityProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        window.H264DecodeFailed.Visibility = visibility;
                        return;
                    }
                }
                else if (e.Property == NoCompatGpuProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        // The NoCompatGpu property drives the element named
                        // NoCompatibleGPUWarning. The names differ, so renaming either one needs
                        // this branch updated.
                        window.NoCompatibleGPUWarning.Visibility = visibility;
                        return;
                    }
                }
                else if (e.Property == NoHEVCCodecFoundProperty)
                {
                    if (e.NewValue is Visibility visibility)
                    {
                        // NoHEVCCodecFound likewise drives NoHEVCWarning; this last branch needs
                        // no return because the method ends here.
                        window.NoHEVCWarning.Visibility = visibility;
                    }
                }
            }
        }
    }
}
