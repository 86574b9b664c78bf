/*
 * Code-behind for the logging window: it scrolls to the bottom on every queue change while
 * auto-scroll is on, opens the filter dialog on FilterCommand, and shows ErrorCommand messages as
 * warning dialogs.
 */
using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Common;
using Components.UI.WindowedControls;
using Framework.UI;
using System;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Application.NDI.Bridge.UI.Views;

public partial class LoggingWindow : BaseWindow<LoggingWindowViewModel>
{
  private ScrollViewer? m_scrollViewer;
  
  public LoggingWindow()
  {
    InitializeComponent();
    Loaded += LoggingWindow_Loaded;
    ViewModel.LogEntries.CollectionChanged += LogEntries_CollectionChanged;
    this.AddToDisposables(ViewModel.FilterCommand.Subscribe(x => OpenDialog<LogFilterDialog, LogFilterSettingsViewModel>()));
    this.AddToDisposables(ViewModel.ErrorCommand.Subscribe(x => DialogModel.OpenDialog(new DisplayWarningDialogNoCancel("Error", x), this)));
  }

  private void LoggingWindow_Loaded(object sender, RoutedEventArgs e)
  {
    // Finds the ScrollViewer through the list view's template: its first child is a Border, and
    // the Border's first child is the ScrollViewer; any other template makes these casts throw.
    var border = (Border)VisualTreeHelper.GetChild(LogListView, 0);
    m_scrollViewer = (ScrollViewer)VisualTreeHelper.GetChild(border, 0);
  }

  private void LogEntries_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
  {
    if (!ViewModel.EnableAutoScroll)
      return;
    
    // The ScrollViewer is null until Loaded, so entries added before then cause no scroll.
    m_scrollViewer?.ScrollToBottom();
  }
}
