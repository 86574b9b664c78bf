using System.Windows;
using System.Windows.Controls;

namespace Modules.UI
{
    /// <summary>
    /// A Dialog box for situations where you need information from a user. New Settings from Databinding: 
    /// Dlg_Title : Title of the Dialog, Dlg_Alert1 : First Alert Line (Normal Alert), Dlg_Alert2 : Second Alert Line (Bold Alert), Dlg_Message : Content message of dialog.
    /// Alert Stack Visibility determines whether or not to see the two Stacked Alert Lines (1&2). Button1/2 visibilities determine visibility of Buttons. Visible by default.
    /// In-explicitly associated with placeholder left over from prototype for certain STB resolutions. One StackPanel (Alert_Stack) stays stripped-off in production artwork with default visibility
    /// to "collapsed". Therefore not really any explicit visibility settings necessary... Do keep checking Alert_Stack visibility and uncheck to collapse if Alert "Placeholders" are not used.
    /// Artwork is based on a 794x447 window size. Xaml set to 400x400. With size auto-fit in the norm.
    /// </summary>
    public partial class Common_Dialog : UserControl
    {
        /// <summary>
        /// Only loads the XAML. As a UserControl rather than a Window, it must be hosted inside a
        /// window to be shown.
        /// </summary>
        public Common_Dialog()
        {
            InitializeComponent();
        }
    }
}
