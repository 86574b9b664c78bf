using System.Windows;

namespace Application_Network_WebCamHelp
{
    /// <summary>
    /// The launcher's window: it only hosts WebcamHelpControl, which sizes it, hooks its messages and saves its size.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
