/*
 * Base view model for dialogs, with reactive drag, cancel and submit commands and a DialogCanceled
 * flag that starts false; the Reactive attribute marks each for change notification.
 */
using Application.NDI.Common;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Application.NDI.Bridge.UI.ViewModels;

public abstract class BaseDialogViewModel : BaseViewModel
{
  [Reactive] public bool DialogCanceled { get; set; } = false;
  
  [Reactive] public ReactiveCommand<Unit, Unit> Drag { get; set; }
  [Reactive] public ReactiveCommand<Unit, Unit> CancelDialog { get; set; }
  [Reactive] public ReactiveCommand<Unit, Unit> SubmitDialog { get; set; }
}
