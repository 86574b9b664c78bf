using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/winfx/2006/xaml/presentation", "Components.UI.Styles")]

namespace Components.UI.Styles
{
    /// <summary>
    /// {EnumBinding {x:Type T}, Path=Member}: the value of the member of T (an enum value gives its number),
    /// converted to the type of the property it is set on.
    /// </summary>
    public class EnumBindingExtension : MarkupExtension
    {
        public EnumBindingExtension() { }

        public EnumBindingExtension(Type type)
        {
            Type = type;
        }

        [ConstructorArgument("type")]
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
        /// The value of the static member (enum value, field or property) named <paramref name="name"/> of <paramref name="type"/>.
        /// </summary>
        private static object ReadMember(Type type, string name)
        {
            if (type.IsEnum)
                return Convert.ChangeType(Enum.Parse(type, name), Enum.GetUnderlyingType(type));
            var field = type.GetField(name, BindingFlags.Public | BindingFlags.Static);
            if (field != null)
                return field.GetValue(null);
            var property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Static)
                           ?? throw new ArgumentException(type.Name + " has no member " + name);
            return property.GetValue(null);
        }

        /// <summary>
        /// The value in the type the target property wants; unchanged where that type is unknown or already fits.
        /// </summary>
        private static object ConvertTo(object value, Type targetType)
        {
            if (targetType == null || targetType == typeof(object) || targetType.IsInstanceOfType(value))
                return value;
            if (targetType == typeof(GridLength))
                return new GridLength(Convert.ToDouble(value));
            var converter = TypeDescriptor.GetConverter(targetType);
            if (converter.CanConvertFrom(value.GetType()))
                return converter.ConvertFrom(value);
            return Convert.ChangeType(value, targetType);
        }
    }
}
