// STAND-IN for ReactiveUI.Validation (not served): only the members the programs use. A rule follows the observable
// it is given (which re-evaluates when its property changes); a view model's context is valid while all its rules are.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Disposables;
using ReactiveUI.Validation.Abstractions;
using ReactiveUI.Validation.Contexts;
using ReactiveUI.Validation.Helpers;

namespace ReactiveUI.Validation.Helpers
{
    /// <summary>One validation rule: IsValid is the latest value of its observable.</summary>
    public sealed class ValidationHelper : ReactiveObject, IDisposable
    {
        private readonly IDisposable m_subscription;
        private bool m_isValid = true;

        internal ValidationHelper(IObservable<bool> isValid)
        {
            m_subscription = isValid.Subscribe(x => IsValid = x);
        }

        public bool IsValid
        {
            get => m_isValid;
            private set => this.RaiseAndSetIfChanged(ref m_isValid, value);
        }

        public void Dispose() => m_subscription.Dispose();
    }
}

namespace ReactiveUI.Validation.Contexts
{
    /// <summary>The rules of one view model; IsValid is true while every rule is valid.</summary>
    public sealed class ValidationContext : ReactiveObject, IDisposable
    {
        private readonly List<ValidationHelper> m_rules = new List<ValidationHelper>();
        private readonly CompositeDisposable m_disposables = new CompositeDisposable();
        private bool m_isValid = true;

        public bool IsValid
        {
            get => m_isValid;
            private set => this.RaiseAndSetIfChanged(ref m_isValid, value);
        }

        public void Add(ValidationHelper rule)
        {
            lock (m_rules)
            {
                m_rules.Add(rule);
            }
            m_disposables.Add(rule);
            m_disposables.Add(rule.WhenAnyValue(x => x.IsValid).Subscribe(_ => Evaluate()));
        }

        private void Evaluate()
        {
            lock (m_rules)
            {
                IsValid = m_rules.All(x => x.IsValid);
            }
        }

        public void Dispose() => m_disposables.Dispose();
    }
}

namespace ReactiveUI.Validation.Abstractions
{
    /// <summary>A view model that holds validation rules.</summary>
    public interface IValidatableViewModel
    {
        ValidationContext ValidationContext { get; }
    }
}

namespace ReactiveUI.Validation.Extensions
{
    public static class ValidatableViewModelExtensions
    {
        /// <summary>Adds a rule for a property to the view model's context; the rule is valid while isValid last said so.</summary>
        public static ValidationHelper ValidationRule<TViewModel, TProperty>(this TViewModel viewModel,
            Expression<Func<TViewModel, TProperty>> property, IObservable<bool> isValid, string message)
            where TViewModel : IValidatableViewModel
        {
            var rule = new ValidationHelper(isValid);
            viewModel.ValidationContext.Add(rule);
            return rule;
        }
    }
}
