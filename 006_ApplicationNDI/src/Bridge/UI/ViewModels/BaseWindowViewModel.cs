/*
 * Base view model for windows, with reactive commands for drag, help, close, minimize and
 * maximize, and four flags for which title-bar buttons are shown; the constructor sets all four
 * flags to true.
 */
using Application.NDI.Common;
using Application.NDI.Common.Attributes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;
using System.Runtime.CompilerServices;
using System.Windows;

namespace Application.NDI.Bridge.UI.ViewModels;

public abstract class BaseWindowViewModel : BaseViewModel
{
  [Reactive] public ReactiveCommand<Unit, Unit> Drag { get; set; }
  [Reactive] public ReactiveCommand<Unit, Unit> OpenHelp { get; set; }
  [Reactive] public ReactiveCommand<Unit, Unit> CloseWindow { get; set; }
  [Reactive] public ReactiveCommand<Unit, Unit> MinimizeWindow { get; set; }
  [Reactive][Handler(nameof(Dummy))] public ReactiveCommand<bool, bool> MaximizeWindow { get; set; }
  [Reactive] public bool ShowHelpButton { get; set; }
  [Reactive] public bool ShowCloseButton { get; set; }
  [Reactive] public bool ShowMinimizeButton { get; set; }
  [Reactive] public bool ShowMaximizeButton { get; set; }
  
  /// <summary>
  /// Returns its argument unchanged, so false in gives false out; the Handler attribute on
  /// MaximizeWindow names it.
  /// </summary>
  protected bool Dummy(bool value) => value;

  protected BaseWindowViewModel()
  {
    ShowHelpButton = true;
    ShowCloseButton = true;
    ShowMinimizeButton = true;
    ShowMaximizeButton = true;
  }
}
