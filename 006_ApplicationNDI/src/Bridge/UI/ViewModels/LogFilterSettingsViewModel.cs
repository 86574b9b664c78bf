/*
 * Log filter dialog view model; it adds nothing to the inherited dialog members.
 */
using Application.NDI.Bridge.Common.Data;
using Application.NDI.Common;
using ReactiveUI.Fody.Helpers;

namespace Application.NDI.Bridge.UI.ViewModels;

public class LogFilterSettingsViewModel : BaseDialogViewModel
{
}
