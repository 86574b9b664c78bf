using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;

namespace Components.UI.WindowedControls
{
    /// <summary>
    /// A Dialog box for situations where you need information from a user. New Settings from Databinding:\n
    /// Dlg_Title : Title of the Dialog, Dlg_Alert1 : First Alert Line (Normal Alert), Dlg_Alert2 : Second Alert Line (Bold Alert), Dlg_Message : Content message of dialog.\n
    /// Alert Stack Visibility determines whether or not to see the two Stacked Alert Lines (1&2). Button1/2 visibilities determine visibility of Buttons. Visible by default.\n
    /// In-explicitly associated with placeholder left over from prototype for certain STB resolutions. One StackPanel (Alert_Stack) stays stripped-off in production artwork with default visibility \n
    /// to "collapsed". Therefore not really any explicit visibility settings necessary... Do keep checking Alert_Stack visibility and uncheck to collapse if Alert "Placeholders" are not used.\n
    /// Artwork is based on a 794x447 window size. Xaml set to 400x400. With size auto-fit in the norm.\n
    /// </summary>
    public partial class CustomizableDialog : Window
    {
        #region Fields

        public static readonly DependencyProperty DialogAlignmentProperty =
            DependencyProperty.Register(
                "DialogAlignment",
                typeof(HorizontalAlignment),
                typeof(CustomizableDialog),
                new PropertyMetadata(
                    HorizontalAlignment.Center));

        /// <summary>
        /// The change callback recomputes MarginForBorder. The collapsed default gives a zero
        /// margin.
        /// </summary>
        public static readonly DependencyProperty BorderVisibilityProperty =
            DependencyProperty.Register(
                "BorderVisibility",
                typeof(Visibility),
                typeof(CustomizableDialog),
                 new UIPropertyMetadata(Visibility.Collapsed, OnBorderVisibilityChanged));

        /// <summary>
        /// Static fields initialize in declaration order, so this reads ms_ZeroThickness before its
        /// own initializer runs. As a struct it is then all zeros, the same as Thickness(0).
        /// </summary>
        public static readonly DependencyProperty MarginForBorderProperty =
            DependencyProperty.Register(
                "MarginForBorder",
                typeof(Thickness),
                typeof(CustomizableDialog),
                new PropertyMetadata(ms_ZeroThickness));

        public static readonly Thickness ms_ZeroThickness = new Thickness(0);

        /// <summary>
        /// Backs AllowDrag. When false, pressing the title bar does not move the window.
        /// </summary>
        bool m_doDrag = true;

        #endregion Fields

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomizableDialog"/> class.
        /// </summary>
        public CustomizableDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="CustomizableDialog"/> class as the view of <paramref name="model"/>:
        /// Button_2 confirms, Button_1 cancels and is hidden without a cancel label.
        /// </summary>
        public CustomizableDialog(DisplayWarningDialog model) : this()
        {
            // Button_1 is hidden only when CancelLabel is null. DisplayWarningDialog defaults it
            // to "Cancel", so it must be set to null explicitly to hide it.
            DataContext = model;
            Width = 400;
            Height = 220;
            Title = model.Title;
            Dialog_Title.Content = model.Title;
            Dialog_Message.Text = model.Message;
            Button_2.Content = model.OkLabel;
            Button_2.IsDefault = true;
            // Setting DialogResult closes the window with true. This is valid only when the dialog
            // was shown with ShowDialog.
            Button_2.Click += (sender, e) => DialogResult = true;
            Button_1.Content = model.CancelLabel;
            Button_1.IsCancel = true;
            Button_1.Visibility = model.CancelLabel == null ? Visibility.Collapsed : Visibility.Visible;
            // The alert stack is collapsed by default, so it is made visible to show the link.
            if (model is DisplayWarningDialogWithURLNoCancelButton withUrl)
            {
                // new Uri throws when Url is relative or malformed.
                var link = new Hyperlink(new Run(withUrl.LinkText)) { NavigateUri = new Uri(withUrl.Url) };
                // UseShellExecute makes the system open the link with its default handler instead
                // of treating the URL as an executable.
                link.RequestNavigate += (sender, e) => Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
                Dialog_Alert1.Inlines.Add(link);
                Alert_Stack.Visibility = Visibility.Visible;
            }
        }

        #endregion Constructors

        #region Properties

        public HorizontalAlignment DialogAlignment
        {
            get { return (HorizontalAlignment)GetValue(DialogAlignmentProperty); }
            set { SetValue(DialogAlignmentProperty, value); }
        }

        public Visibility BorderVisibility
        {
            get { return (Visibility)GetValue(BorderVisibilityProperty); }
            set { SetValue(BorderVisibilityProperty, value); }
        }

        public Thickness MarginForBorder
        {
            get { return (Thickness)GetValue(MarginForBorderProperty); }
            private set { SetValue(MarginForBorderProperty, value); }
        }

        public bool AllowDrag { get { return m_doDrag; } set { m_doDrag = value; } }
        #endregion Properties

        #region Methods

        #region Event Handlers
 
        /// <summary>
        /// Event Handler to handle the repositioning of the Confirm Dialog when the user presses the title bar and drags it to a different location
        /// </summary>
        /// <param name="sender">Sender of the Event </param>
        /// <param name="e">Arguments of the Event </param>
        private void WindowMove_DragHandler(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (!m_doDrag) return;
            if (Mouse.LeftButton == MouseButtonState.Pressed)
                {
                    DragMove();
                }
        }//End of WindowMove_DragHandler

        #endregion Event Handlers

        #region Private Methods

        private static void OnBorderVisibilityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as CustomizableDialog;
            if (control == null) return;

            // The resource is looked up in this window's own Resources. When it is missing or not
            // a Thickness, a margin of 1 is used.
            if (control.BorderVisibility == Visibility.Visible)
                control.MarginForBorder = control.Resources["VisibleBorderThickness"] as Thickness? != null ? (Thickness)control.Resources["VisibleBorderThickness"] : new Thickness(1);
            else
                control.MarginForBorder = ms_ZeroThickness;
        }

        #endregion Private Methods

        #endregion Methods
    }
}
