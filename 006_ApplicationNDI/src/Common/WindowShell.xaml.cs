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
    /// Interaction logic for WindowShell.xaml
    /// </summary>
    public partial class WindowShell : UserControl
    {
        public WindowShell()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Only reacts when the DataContext is a BaseWindowViewModel; the subscription ends with
        /// the command, so none is kept per click.
        /// </summary>
        private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is not BaseWindowViewModel viewModel) return;
            viewModel.Drag.Execute().Subscribe(_ => { });
        }
    }
}
