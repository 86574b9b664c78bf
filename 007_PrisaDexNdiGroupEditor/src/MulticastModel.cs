/*
 * Holds the editable multicast settings as observable properties, with validators on each text
 * field, and reports whether all three text fields currently pass.
 */
using PrisaDex.NdiGroupEditor.Base;

namespace PrisaDex.NdiGroupEditor
{
    public class MulticastModel
    {
        #region Error Messages

        private const string ttlErrorInfo = "TTL must be a value between 1 and 255.";

        #endregion

        #region Properties

        /// <summary>
        /// IsEnabled plays no part in this check, so a disabled model whose text is invalid still
        /// reads as invalid.
        /// </summary>
        public bool IsValid => NetPrefix.IsValid && NetMask.IsValid && TTL.IsValid;

        #endregion

        #region Observables

        public ObservableProperty<bool> IsEnabled { get; } = new(false);

        /// <summary>
        /// Both validators share one message: "abc" fails the digits-only pattern, while "0" or
        /// "300" pass the pattern but fail the 1 to 255 range.
        /// </summary>
        public ObservableValidationProperty<string> TTL { get; } = new(
                new RegexValidator("^\\d+$", ttlErrorInfo),
                new RangeValidator(1, 255, ttlErrorInfo)
            );

        /// <summary>
        /// Begin Net
        /// </summary>
        public ObservableValidationProperty<string> NetPrefix { get; } = new(
                new RegexValidator("^((25[0-5]|2[0-4]\\d|1?\\d?\\d)\\.){3}(25[0-5]|2[0-4]\\d|1?\\d?\\d)$", "Valid IP only. Ex: 192.0.2.0")
            );

        public ObservableValidationProperty<string> NetMask { get; } = new(
                new RegexValidator("^((25[0-5]|2[0-4]\\d|1?\\d?\\d)\\.){3}(25[0-5]|2[0-4]\\d|1?\\d?\\d)$", "Valid Mask only. Ex: 192.0.2.0")
            );

        #endregion

        #region Constructors

        public MulticastModel() { }

        /// <summary>
        /// TTL arrives as text, so a number read from elsewhere must be turned into a string before
        /// it is passed in.
        /// </summary>
        public MulticastModel(bool isEnabled, string netPrefix, string netMask, string ttl)
        {
            TTL.Value = ttl;
            NetMask.Value = netMask;
            IsEnabled.Value = isEnabled;
            NetPrefix.Value = netPrefix;
        }

        #endregion
    }
}
