/*
 * Code-behind for a dialog control: a left mouse press on its rectangle runs the Drag command of a
 * BaseDialogViewModel data context, and any other data context ignores the press.
 */
using Application.NDI.Common;
using Application.NDI.Common.Bindable;
using System;
using System.Reactive;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Application.NDI.Common
{
    /// <summary>
    /// Interaction logic for DialogShell.xaml
    /// </summary>
    public partial class DialogShell : UserControl
    {
        public DialogShell()
        {
            InitializeComponent();
        }

        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not BaseDialogViewModel viewModel) return;
            // Execute only runs the command once subscribed, so the empty Subscribe is what
            // triggers the drag.
            viewModel.Drag.Execute().Subscribe(_ => { });
        }
    }
}
