/*
 * Supplies the commands and button-visibility flags that BaseWindow and its shell use. The
 * constructor shows all four caption buttons, and derived view models can hide any of them.
 */
using Application.NDI.Common.Attributes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;

namespace Application.NDI.Common
{
    public abstract class BaseWindowViewModel : BaseViewModel
    {
        #region Properties
        [Reactive]
        public ReactiveCommand<Unit, Unit> Drag { get; set; }
        [Reactive]
        public ReactiveCommand<Unit, Unit> OpenHelp { get; set; }
        [Reactive]
        public ReactiveCommand<Unit, Unit> CloseWindow { get; set; }
        [Reactive]
        public ReactiveCommand<Unit, Unit> MinimizeWindow { get; set; }
        [Reactive]
        [Handler(nameof(Dummy))]
        public ReactiveCommand<bool, bool> MaximizeWindow { get; set; }
        [Reactive]
        public bool ShowHelpButton { get; set; }
        [Reactive]
        public bool ShowCloseButton { get; set; }
        [Reactive]
        public bool ShowMinimizeButton { get; set; }
        [Reactive]
        public bool ShowMaximizeButton { get; set; }
        #endregion
        protected BaseWindowViewModel()
        {
            ShowHelpButton = true;
            ShowCloseButton = true;
            ShowMinimizeButton = true;
            ShowMaximizeButton = true;
        }
        /// <summary>
        /// Returns its argument unchanged. It is the handler named on MaximizeWindow, whose emitted
        /// bool BaseWindow reads as true to maximize and false to restore.
        /// </summary>
        protected bool Dummy(bool value) { return value; }
    }
}
