using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "Components.UI.Styles")]

namespace Components.UI.Styles
{
    /// <summary>
    /// {EnumBinding {x:Type T}, Path=Member}: the number of the member of the enum T, converted to the type of the
    /// property it is set on.
    /// </summary>
    public class EnumBindingExtension : MarkupExtension
    {
        public EnumBindingExtension(Type type)
        {
            Type = type;
        }

        public Type Type { get; set; }

        public string Path { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = serviceProvider?.GetService(typeof(IProvideValueTarget)) as IProvideValueTarget;
            var targetType = (target?.TargetProperty as DependencyProperty)?.PropertyType
                             ?? (target?.TargetProperty as PropertyInfo)?.PropertyType;
            return ConvertTo(ReadMember(Type, Path), targetType);
        }

        /// <summary>
        /// The number of the member named <paramref name="name"/> of the enum <paramref name="type"/>.
        /// </summary>
        private static object ReadMember(Type type, string name)
        {
            return Convert.ChangeType(Enum.Parse(type, name), Enum.GetUnderlyingType(type));
        }

        /// <summary>
        /// The value in the type the target property wants (a number or a GridLength); unchanged where that type is unknown.
        /// </summary>
        private static object ConvertTo(object value, Type targetType)
        {
            if (targetType == null || targetType == typeof(object))
                return value;
            if (targetType == typeof(GridLength))
                return new GridLength(Convert.ToDouble(value));
            return Convert.ChangeType(value, targetType);
        }
    }
}
