/*
 * Wraps one value so a view can bind to it and hear when it changes: each change raises
 * PropertyChanged named "Value". The validation subclass subscribes to its own event, reruns its
 * validators in order whenever Value changes and stores the combined result in IsValid, which
 * raises a second notification. Through IDataErrorInfo it reports the message of the first
 * validator that failed. RangeValidator and RegexValidator check strings and keep the outcome of
 * their last run in Valid.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Collections;
using System.Collections.Generic;

namespace PrisaDex.NdiGroupEditor.Base
{
    public class ObservableProperty<T> : INotifyPropertyChanged
    {
        private T _value;
        public T Value
        {
            get
            {
                return _value;
            }
            set
            {
                // When the stored value is null the equality check is skipped, so assigning null
                // again still notifies; otherwise an equal value returns without notifying.
                if (_value != null && _value.Equals(value)) return;

                _value = value;

                NotifyPropertyChanged();
            }
        }

        public ObservableProperty(T value = default(T))
        {
            // Going through the setter means a non-default initial value raises PropertyChanged,
            // but before any subscriber can be attached.
            Value = value;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies "Value" or "IsValid" from the setters, and the validation
        /// subclass filters on that name.
        /// </summary>
        internal void NotifyPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Equality, hashing and text all come from the wrapped value, so an instance compares
        /// equal to the plain value it wraps; a null wrapped value makes these calls throw.
        /// </summary>
        public override bool Equals(object obj)
        {
            return _value.Equals(obj);
        }

        public override string ToString()
        {
            return _value.ToString();
        }

        public override int GetHashCode()
        {
            return _value.GetHashCode();
        }
    }

    public class ObservableValidationProperty<T> : ObservableProperty<T>, IDataErrorInfo
    {
        private bool _isValid = false;
        public bool IsValid
        {
            get
            {
                return _isValid;
            }
            set
            {
                if (_isValid.Equals(value)) return;

                _isValid = value;

                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Kept in the order given; ErrorInfo reports the first one that is not Valid.
        /// </summary>
        private readonly IList<IValidationProvidor<T>> validationProvidors;

        public ObservableValidationProperty(T value = default(T), params IValidationProvidor<T>[] providors) : base(value)
        {
            validationProvidors = providors;

            // Subscribing after the base constructor has set the initial value means that value is
            // never validated: IsValid stays false until Value changes.
            PropertyChanged += ObservableValidationProperty_PropertyChanged;
        }

        public ObservableValidationProperty(params IValidationProvidor<T>[] providors) : base(default(T))
        {
            validationProvidors = providors;

            PropertyChanged += ObservableValidationProperty_PropertyChanged;
        }

        private void ObservableValidationProperty_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // IsValid's own notification also reaches this handler and is ignored here.
            if (!e.PropertyName.Equals("Value")) return;

            // All stops at the first failure, so validators after it keep Valid from an earlier
            // run; the first non-Valid entry that ErrorInfo picks is therefore the one that just
            // failed.
            IsValid = validationProvidors.All(x => x.Validate(Value));
        }

        public string ErrorInfo
        {
            get
            {
                // Before any validation has run, Valid still has its default false, so the first
                // validator's message is shown.
                var allIssues = validationProvidors.Where(x => !x.Valid);

                if (!allIssues.Any()) return string.Empty;
                else return allIssues.First().ErrorInfo;
            }
        }

        public string Error
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// Ignores columnName: every bound column gets the same message, and Error is always empty.
        /// </summary>
        public string this[string columnName]
        {
            get
            {
                return ErrorInfo;
            }
        }
    }

    public sealed class RangeValidator : IValidationProvidor<string>
    {
        public bool Valid { get; private set; }
        public string ErrorInfo { get; private set; }

        private readonly int min;
        private readonly int max;

        public RangeValidator(int min, int max, string errorInfo)
        {
            this.min = min;
            this.max = max;

            ErrorInfo = errorInfo;
        }

        /// <summary>
        /// Inclusive bounds after an integer parse. With min 1 and max 10, "5" and "10" are valid,
        /// while "11" is out of range and "abc" or null fail to parse, both leaving Valid false.
        /// </summary>
        public bool Validate(string value)
        {
            Valid = false;

            bool valdity = int.TryParse(value, out int result);

            if (valdity)
            {
                Valid = result >= min && result <= max;
            }

            return Valid;
        }
    }

    public sealed class RegexValidator : IValidationProvidor<string>
    {
        private readonly string expression;

        public bool Valid { get; private set; }
        public string ErrorInfo { get; private set; }

        public RegexValidator(string expression, string errorInfo)
        {
            ErrorInfo = errorInfo;

            this.expression = expression;
        }

        public bool Validate(string value)
        {
            // IsMatch finds a match anywhere in value unless the expression anchors itself; a null
            // value throws ArgumentNullException.
            Valid = System.Text.RegularExpressions.Regex.IsMatch(value, expression);

            return Valid;
        }
    }
}
