/*
 * Code-behind for the log filter dialog; it closes itself when it loses activation, and any
 * exception Close throws is swallowed.
 */
using Application.NDI.Bridge.UI.ViewModels;
using Application.NDI.Common;
using System;

namespace Application.NDI.Bridge.UI.Views;

public partial class LogFilterDialog : BaseDialog<LogFilterSettingsViewModel>
{
  public LogFilterDialog()
  {
    InitializeComponent();
    Deactivated += LogFilterDialog_Deactivated;
  }

  private void LogFilterDialog_Deactivated(object? sender, EventArgs e)
  {
    try
    {
      Close();
    }
    catch (Exception)
    {
      
    }
  }
}
