/*
 * Reads string values attached as attributes, either to an enum member or to an object's runtime
 * type, by reflection. StringAttribute holds one string, and its sealed subclasses only give each
 * value a distinct kind, so the generic lookups can pick one with OfType<T>. A missing attribute
 * gives an empty string, not null.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace PrisaDex.NdiGroupEditor.Attributes
{
    public class StringAttribute : Attribute
    {
        public readonly string Value;

        public StringAttribute(string value) => Value = value;

        /// <summary>
        /// Finds the public static field behind the enum member and takes its one T attribute.
        /// Example: NetworkDeviceType.NDISource has no IpSchemaAttribute, so
        /// GetValue&lt;IpSchemaAttribute&gt; returns empty. SingleOrDefault throws if a member
        /// carries two of the same T, and an undefined enum value gives a null name, which GetField
        /// rejects.
        /// </summary>
        public static string GetValue<T>(Enum value) where T : StringAttribute
        {
            Type genericType = value.GetType();
            string name = Enum.GetName(genericType, value);

            T attrib = genericType.GetField(name)
                .GetCustomAttributes(false)
                .OfType<T>()
                .SingleOrDefault();

            if (attrib != null) return attrib.Value;

            return string.Empty;
        }

        public static bool HasAttribute<T>(Enum value) where T : StringAttribute
        {
            Type genericType = value.GetType();
            string name = Enum.GetName(genericType, value);

            T attrib = genericType.GetField(name)
                .GetCustomAttributes(false)
                .OfType<T>()
                .SingleOrDefault();

            return attrib != null;
        }

        /// <summary>
        /// Looks only at the class declaration of obj's runtime type, not its members or its base
        /// classes.
        /// </summary>
        public static string GetValue<T>(object obj) where T : StringAttribute
        {
            Type genericType = obj.GetType();

            T attrib = genericType.GetCustomAttributes(false)
                .OfType<T>()
                .SingleOrDefault();

            if (attrib != null) return attrib.Value;
            return string.Empty;
        }
    }

    public sealed class DisplayNameAttribute : StringAttribute
    {
        public DisplayNameAttribute(string value) : base(value) { } 
    }

    public sealed class IpSchemaAttribute : StringAttribute
    {
        public IpSchemaAttribute(string value) : base(value) { } 
    }

    public sealed class PathAttribute : StringAttribute
    {
        public PathAttribute(string value) : base(value) { } 
    }
}
