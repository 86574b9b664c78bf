using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Common;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Application.NDI.Bridge.UI.Views;

/// <summary>
/// Interaction logic for WindowShell.xaml
/// </summary>
public partial class WindowShell : UserControl
{
  public WindowShell()
  {
    InitializeComponent();
  }

  private void Rectangle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
  {
    // Dragging only applies when the DataContext is a window view model.
    if (DataContext is BaseWindowViewModel dialog)
    {
      // The empty subscription exists to run the command; it ends with the command, so none is
      // kept.
      dialog.Drag.Execute().Subscribe(x =>
      {
      });
    }
  }
}
