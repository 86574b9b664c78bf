/*
 * Code-behind for a WPF quality panel that keeps a slider, four preset toggle buttons and a
 * bitrate caption in step. The constructor makes the control its own binding source and sets the
 * slider's starting background. On first load, the slider value is copied into the
 * NDIHXEncoderQuality dependency property and the caption is filled in. Slider changes recolour
 * the slider, check at most one preset button and recompute the caption, while preset clicks only
 * move the slider. The codec combo box picks the bitrate factor, and an item's IsEnabled change
 * turns the quality controls off or on.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application.NDI.VPN.UI;
using Components.UI.Controls;

namespace Application.NDI.VPN.UI
{
    /// <summary>
    /// Interaction logic for NDIHXEncoderSettings.xaml
    /// </summary>
    public partial class NDIHXEncoderSettings : UserControl
    {
        /// <summary>
        /// Guards the Loaded handler so its setup runs once, even if Loaded is raised again when
        /// the control re-enters the visual tree.
        /// </summary>
        private bool m_Loaded = false;

        public NDIHXEncoderSettings()
        {
            InitializeComponent();

            // Sets the starting background before any value change, so the slider shows the colour
            // used for the medium band.
            QualitySlider.Background = (Brush)new BrushConverter().ConvertFrom(DefColour);


            // Bindings without their own source resolve against this control's dependency
            // properties.
            this.DataContext = this;

            Loaded += NDIHXEncoderSettings_Loaded;
        }

        private void NDIHXEncoderSettings_Loaded(object sender, RoutedEventArgs e)
        {
            if (m_Loaded)
            {
                return;
            }

            m_Loaded = true;

            // Makes the property agree with what the slider shows at first display; comparing
            // first skips a redundant SetValue.
            if (NDIHXEncoderQuality != QualitySlider.Value)
            {
                NDIHXEncoderQuality = QualitySlider.Value;
            }

            SetMbitsInfo(QualitySlider.Value);
        }

        /// <summary>
        /// Colour string shared by the constructor and the medium band in
        /// QualitySlider_ValueChanged.
        /// </summary>
        string DefColour = "#FF4C3001"; //Original Medium color

        public static readonly DependencyProperty HXEncodingTypeProperty =
            DependencyProperty.Register("HXEncodingType", typeof(int), typeof(NDIHXEncoderSettings), new PropertyMetadata(0));

        /// <summary>
        /// Defaults to the medium preset value, matching the band whose colour the constructor
        /// applies.
        /// </summary>
        public static readonly DependencyProperty NDIHXEncoderQualityProperty =
            DependencyProperty.Register("NDIHXEncoderQuality", typeof(double), typeof(NDIHXEncoderSettings), new PropertyMetadata(NDIVPNModel.MED));

        public static readonly DependencyProperty NdiHXEnabledProperty =
            DependencyProperty.Register("NdiHXEnabled", typeof(bool), typeof(NDIHXEncoderSettings), new PropertyMetadata(true));

        public static readonly DependencyProperty H264EnabledProperty =
            DependencyProperty.Register("H264Enabled", typeof(bool), typeof(NDIHXEncoderSettings), new PropertyMetadata(true));

        public static readonly DependencyProperty HEVCEnabledProperty =
            DependencyProperty.Register("HEVCEnabled", typeof(bool), typeof(NDIHXEncoderSettings), new PropertyMetadata(true));

        public static readonly DependencyProperty Ndi4AudioCompatibilityEnabledProperty =
            DependencyProperty.Register("Ndi4AudioCompatibilityEnabled", typeof(bool), typeof(NDIHXEncoderSettings), new PropertyMetadata(true));

        /// <summary>
        /// Nullable, so it can stay unset (null) apart from true and false.
        /// </summary>
        public static readonly DependencyProperty Ndi4AudioCompatibilityProperty =
            DependencyProperty.Register(nameof(Ndi4AudioCompatibility), typeof(bool?), typeof(NDIHXEncoderSettings), new PropertyMetadata(null));

        public string MyKey { get; set; }

        public int HXEncodingType
        {
            get { return (int)GetValue(HXEncodingTypeProperty); }
            set { SetValue(HXEncodingTypeProperty, value); }
        }

        public double NDIHXEncoderQuality
        {
            get { return (double)GetValue(NDIHXEncoderQualityProperty); }
            set { SetValue(NDIHXEncoderQualityProperty, value); }
        }

        public bool NdiHXEnabled
        {
            get { return (bool)GetValue(NdiHXEnabledProperty); }
            set { SetValue(NdiHXEnabledProperty, value); }
        }

        public bool H264Enabled
        {
            get { return (bool)GetValue(H264EnabledProperty); }
            set { SetValue(H264EnabledProperty, value); }
        }

        public bool HEVCEnabled
        {
            get { return (bool)GetValue(HEVCEnabledProperty); }
            set { SetValue(HEVCEnabledProperty, value); }
        }

        public bool Ndi4AudioCompatibilityEnabled
        {
            get { return (bool)GetValue(Ndi4AudioCompatibilityEnabledProperty); }
            set { SetValue(Ndi4AudioCompatibilityEnabledProperty, value); }
        }

        public bool? Ndi4AudioCompatibility
        {
            get { return (bool?)GetValue(Ndi4AudioCompatibilityProperty); }
            set { SetValue(Ndi4AudioCompatibilityProperty, value); }
        }

        private void QualitySlider_ValueChanged(object sender, TextSliderValueChangedEventArgs e)
        {
            double j = QualitySlider.Value;

            // Thresholds are tested from the highest down, so the first match wins. Values are
            // rounded to one decimal, so a slider value just under a threshold can still fall into
            // that band.
            if (Math.Round(j, 1) >= NDIVPNModel.ULT)
            {
                QualitySlider.Background = (Brush)new BrushConverter().ConvertFrom("#FF29014C");
            }
            else if (Math.Round(j, 1) >= NDIVPNModel.HII)
            {
                QualitySlider.Background = (Brush)new BrushConverter().ConvertFrom("#FF002B00");
            }
            else if (Math.Round(j, 1) >= NDIVPNModel.MED)
            {
                QualitySlider.Background = (Brush)new BrushConverter().ConvertFrom(DefColour);
            }
            else
            {
                QualitySlider.Background = (Brush)new BrushConverter().ConvertFrom("#FF360000");
            }

            // Check states use exact equality with the rounded value, so one button is checked
            // only on a preset. Any value between presets leaves all four unchecked.
            if (Math.Round(j, 1) == NDIVPNModel.LOW)
            {
                LowQualityButton.IsChecked = true;
                MediumQualityButton.IsChecked = false;
                HighQualityButton.IsChecked = false;
                UltraQualityButton.IsChecked = false;
            }
            else if (Math.Round(j, 1) == NDIVPNModel.MED)
            {
                LowQualityButton.IsChecked = false;
                MediumQualityButton.IsChecked = true;
                HighQualityButton.IsChecked = false;
                UltraQualityButton.IsChecked = false;
            }
            else if (Math.Round(j, 1) == NDIVPNModel.HII)
            {
                LowQualityButton.IsChecked = false;
                MediumQualityButton.IsChecked = false;
                HighQualityButton.IsChecked = true;
                UltraQualityButton.IsChecked = false;
            }

            else if (Math.Round(j, 1) == NDIVPNModel.ULT)
            {
                LowQualityButton.IsChecked = false;
                MediumQualityButton.IsChecked = false;
                HighQualityButton.IsChecked = false;
                UltraQualityButton.IsChecked = true;
            }
            else
            {
                LowQualityButton.IsChecked = false;
                MediumQualityButton.IsChecked = false;
                HighQualityButton.IsChecked = false;
                UltraQualityButton.IsChecked = false;
            }
            // Recomputes the bitrate caption for the new value with the current codec.
            SetMbitsInfo(j);
        }

        private void LowQualityButton_Click(object sender, RoutedEventArgs e)
        {
            // Only moves the slider; QualitySlider_ValueChanged sets the four buttons' check
            // states from the slider value.
            QualitySlider.Value = NDIVPNModel.LOW;
        }

        private void LowQualityButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Prevent unchecking from happening when clicking the checked button
            if (QualitySlider.Value == NDIVPNModel.LOW)
            {
                // Marking the press handled stops the toggle from unchecking itself. This test
                // uses the unrounded slider value.
                e.Handled = true;
            }
        }

        private void MediumQualityButton_Click(object sender, RoutedEventArgs e)
        {
            QualitySlider.Value = NDIVPNModel.MED;
        }

        private void MediumQualityButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Prevent unchecking from happening when clicking the checked button
            if (QualitySlider.Value == NDIVPNModel.MED)
            {
                e.Handled = true;
            }
        }

        private void HighQualityButton_Click(object sender, RoutedEventArgs e)
        {
            QualitySlider.Value = NDIVPNModel.HII;
        }

        private void HighQualityButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Prevent unchecking from happening when clicking the checked button
            if (QualitySlider.Value == NDIVPNModel.HII)
            {
                e.Handled = true;
            }
        }

        private void UltraQualityButton_Click(object sender, RoutedEventArgs e)
        {
            QualitySlider.Value = NDIVPNModel.ULT;
        }

        private void UltraQualityButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            //Prevent unchecking from happening when clicking the checked button
            if (QualitySlider.Value == NDIVPNModel.ULT)
            {
                e.Handled = true;
            }
        }

        /// <summary>
        /// Disabling the item disables the quality controls; enabling it again restores them.
        /// </summary>
        private void ComboBoxItem_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool)
            {
                // The pattern check above means a non-bool NewValue leaves the controls unchanged.
                bool IsEnabled = (bool)e.NewValue;
                if (!IsEnabled)
                {
                    // Dims the label to show the controls are off, and restores full opacity when
                    // re-enabled.
                    QualityTextBlock.Opacity = 0.35;
                    QualitySlider.IsEnabled = false;
                    QualitySlider.IsEnabled = false;
                    LowQualityButton.IsEnabled = false;
                    MediumQualityButton.IsEnabled = false;
                    HighQualityButton.IsEnabled = false;
                    UltraQualityButton.IsEnabled = false;
                }
                else
                {
                    QualityTextBlock.Opacity = 1;
                    QualitySlider.IsEnabled = true;
                    LowQualityButton.IsEnabled = true;
                    MediumQualityButton.IsEnabled = true;
                    HighQualityButton.IsEnabled = true;
                    UltraQualityButton.IsEnabled = true;
                }
            }
        }


        /// <summary>
        /// Raised when the compatibility-check button is clicked; subscribers get this control as
        /// sender and empty args.
        /// </summary>
        public event EventHandler ShowCompatibilityCheck;

        private void OnShowCompatibilityCheck()
        {
            ShowCompatibilityCheck?.Invoke(this, EventArgs.Empty);
        }

        private void CompatibilityCheckButton_Click(object sender, RoutedEventArgs e)
        {
            OnShowCompatibilityCheck();

            // close the popup
            if (Parent is System.Windows.Controls.Primitives.Popup popup)
            {
                // Closes only a Popup that is the direct parent; under any other parent nothing is
                // closed.
                popup.IsOpen = false;
            }
        }

        private void HXEncodingTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The Mbit factor depends on the selected codec, so the caption is recomputed with the
            // unchanged slider value.
            SetMbitsInfo(QualitySlider.Value);
        }

        private void SetMbitsInfo(double TextSliderValue)
        {
            // Items are compared by reference against the two named combo items. If neither is
            // selected, the caption keeps its old text.
            if (HXEncodingTypeComboBox.SelectedItem == H264ComboItem)
            {
                double calculation = TextSliderValue * 0.16;
                // Example: 50 × 0.16 = 8, formatted as "8Mbit at 1080p60". The "#.#" format drops
                // a trailing zero decimal and rounds to one place.
                QualityBandwithTextBlock.Text = calculation.ToString("#.#") + "Mbit at 1080p60";
            }
            else if (HXEncodingTypeComboBox.SelectedItem == HEVCComboItem)
            {
                double calculation = TextSliderValue * 0.11;
                // Example: 50 × 0.11 = 5.5, giving "5.5Mbit at 1080p60".
                QualityBandwithTextBlock.Text = calculation.ToString("#.#") + "Mbit at 1080p60";
            }
        }
    }
}
