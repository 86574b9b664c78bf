/*
 * Holds what BaseDialog subscribes to: the drag, cancel and submit commands, and DialogCanceled,
 * which the cancel path sets to true just before the dialog closes.
 */
using Application.NDI.Common.Attributes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using System.Reactive;

namespace Application.NDI.Common
{
    public abstract class BaseDialogViewModel : BaseViewModel
    {
        #region Properties
        [Reactive]
        public bool DialogCanceled { get; set; }
        [Reactive]
        public ReactiveCommand<Unit, Unit> Drag { get; set; }

        [Reactive]
        public ReactiveCommand<Unit, Unit> CancelDialog { get; set; }

        [Reactive]
        public ReactiveCommand<Unit, Unit> SubmitDialog { get; set; }
        #endregion
    }
}
