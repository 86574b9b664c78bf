using System;
using System.Reflection;

namespace Application.NDI.Common.Attributes
{
    /// <summary>Names the method that a command property is created over (see ReactiveObject).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class HandlerAttribute : Attribute
    {
        public string MethodName { get; }

        public HandlerAttribute(string methodName)
        {
            MethodName = methodName;
        }
    }

    /// <summary>Leaves a command property to be set by hand.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DoNotBindAttribute : Attribute
    {
    }

    /// <summary>Sets the property from each output line of the hosted process that holds Key (see ProcessHost).</summary>
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class OutputBindingAttribute : Attribute
    {
        public string Key { get; }
        /// <summary>An IValueExtractor that picks the value out of the line.</summary>
        public Type ExtractorType { get; }
        /// <summary>An IValueConverter that turns the value into the property's type.</summary>
        public Type ConverterType { get; }

        public OutputBindingAttribute(string key, Type extractorType, Type converterType)
        {
            Key = key;
            ExtractorType = extractorType;
            ConverterType = converterType;
        }
    }

    /// <summary>Writes each change of the property to the running process as a "Key value" line (see ProcessHost).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class InputBindingAttribute : Attribute
    {
        public string Key { get; }

        public InputBindingAttribute(string key)
        {
            Key = key;
        }
    }

    /// <summary>Settings written for a helper program to read; they are never loaded back.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WriteOnlySettingsAttribute : Attribute
    {
    }

    /// <summary>The name shown for an enum value.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DisplayNameAttribute : Attribute
    {
        public string DisplayName { get; }

        public DisplayNameAttribute(string displayName)
        {
            DisplayName = displayName;
        }
    }

    public static class EnumAttributeExtensions
    {
        /// <summary>The attribute of type T on this enum value, or null.</summary>
        public static T GetAttribute<T>(this Enum value) where T : Attribute
            => value.GetType().GetField(value.ToString())?.GetCustomAttribute<T>();
    }
}
