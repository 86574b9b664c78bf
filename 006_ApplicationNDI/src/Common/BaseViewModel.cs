using Application.NDI.Common.Attributes;
using ReactiveUI;
using ReactiveUI.Fody.Helpers;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;

namespace Application.NDI.Common
{
    /// <summary>
    /// Base of every view model: ErrorCommand carries a message for the user (its result is the message), and
    /// ViewModelStateIsValid follows the validation rules added to ValidationContext.
    /// </summary>
    public abstract class BaseViewModel : ReactiveObject, IValidatableViewModel
    {
        public ValidationContext ValidationContext { get; } = new ValidationContext();

        [Reactive]
        public bool ViewModelStateIsValid { get; set; }

        [Handler(nameof(ErrorHandler))]
        public ReactiveCommand<string, string> ErrorCommand { get; set; }

        protected BaseViewModel()
        {
            ValidationContext.WhenAnyValue(x => x.IsValid).BindTo(this, x => x.ViewModelStateIsValid).AddToDisposables(this);
            ValidationContext.AddToDisposables(this);
        }

        protected string ErrorHandler(string message) => message;
    }
}
