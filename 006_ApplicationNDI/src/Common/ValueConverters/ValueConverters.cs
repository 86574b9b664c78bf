using System.Globalization;

namespace Application.NDI.Common.ValueConverters
{
    /// <summary>Turns a value extracted from a process's output into the type of the bound property (null: none).</summary>
    public interface IValueConverter
    {
        object Convert(object value);
    }

    /// <summary>A whole number as text to uint; null for anything else.</summary>
    public sealed class StringToUintValueConverter : IValueConverter
    {
        public object Convert(object value)
            => uint.TryParse(value as string, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : null;
    }
}
