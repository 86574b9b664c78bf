/*
 * Maps a value to true when non-null, otherwise false.
 */
using Application.NDI.Common.ValueConverters;

namespace Application.NDI.Common.Converters
{
	public class ResultToBooleanConverter : IValueConverter
	{
		public object Convert(object value)
		{
			return value != null;
		}
	}
}
