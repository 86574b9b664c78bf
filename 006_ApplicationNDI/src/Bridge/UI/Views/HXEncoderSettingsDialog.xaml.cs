/*
 * Code-behind for the HX encoder settings dialog, which closes itself when it loses activation,
 * with any exception from Close swallowed. Around opening the compatibility check dialog, the
 * close handler is detached and then reattached, so activating the child dialog does not close
 * this one. Whenever the encoder combo box's container status changes, the NDI_HX entry is
 * disabled if the view model reports no compatible GPU or no enabled encoder.
 */
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Bridge.Common.ViewModels;
using Application.NDI.Common;
using System;
using System.Collections.Generic;
using System.Windows;

namespace Application.NDI.Bridge.UI.Views;

public partial class HXEncoderSettingsDialog : BaseDialog<HXEncoderSettingsViewModel>
{
  public HXEncoderSettingsDialog()
  {
    InitializeComponent();
    
    this.AddToDisposables(ViewModel.CompatibilityCheckCommand.Subscribe(x =>
    {
      Deactivated -= HXEncoderSettingsDialog_Deactivated;
      OpenDialog<CompatibilityCheckDialog, CompatibilityCheckViewModel>();
      Deactivated += HXEncoderSettingsDialog_Deactivated;
    }));

    EncoderOutputComboBox.ItemContainerGenerator.StatusChanged += (sender, e) =>
    {
      EncoderOutputComboBox.Dispatcher.Invoke(() =>
      {
        for (var i = 0; i < EncoderOutputComboBox.Items.Count; i++)
        {
          // Items without a generated container yet are skipped; the next status change comes back to them.
          if (EncoderOutputComboBox.ItemContainerGenerator.ContainerFromIndex(i) is not System.Windows.Controls.ComboBoxItem container)
            continue;

          // Only the NDI_HX item is checked, wherever it stands in the list.
          if (((KeyValuePair<NDIOutputType, string>)EncoderOutputComboBox.Items[i]).Key != NDIOutputType.NDI_HX)
            continue;

          // Disabled when the GPU is incompatible or all three of H264, HEVC and HEVC 10-bit are
          // off; for example, a compatible GPU with only HEVC on leaves the entry enabled, and
          // nothing here enables it again.
          if (!ViewModel.HasCompatibleGPU || (!ViewModel.H264Enabled && !ViewModel.HEVCEnabled && !ViewModel.HEVC10EncodingEnabled))
            container.IsEnabled = false;
        }
      });
    };
    Deactivated += HXEncoderSettingsDialog_Deactivated;
  }
  
  private void HXEncoderSettingsDialog_Deactivated(object? sender, EventArgs e)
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
