/*
 * At construction, builds a map from dotted paths to each public IJValue field of the derived
 * type. It descends through public JClass fields and joins their Path attribute values along the
 * way.
 */
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Reflection;
using PrisaDex.NdiGroupEditor.Attributes;

namespace PrisaDex.NdiGroupEditor.Serialization
{
    public abstract class JRoot
    {
        #region Fields

        private readonly Dictionary<string, IJValue> lookup = new Dictionary<string, IJValue>();

        #endregion

        #region Constructors

        /// <summary>
        /// In C#, derived field initializers run before this base constructor, so the IJValue
        /// objects already exist when they are read here.
        /// </summary>
        public JRoot()
        {
            // GetMembers() returns only public members, so private fields are never mapped.
            var members = GetType().GetMembers().Where(x => x.MemberType == MemberTypes.Field);
            var root = StringAttribute.GetValue<PathAttribute>(this);
            var cmems = members.Where(
                x => typeof(IJValue).IsAssignableFrom((x as FieldInfo).FieldType))
                .Cast<FieldInfo>();
            
            foreach (var item in cmems)
            {
                var value = (IJValue)item.GetValue(this);
                // Every IJValue field needs a Path attribute, because the result is used without a
                // null check; Add throws if two fields produce the same key.
                var path = item.GetCustomAttribute<PathAttribute>().Value;
                lookup.Add($"{root}.{path}", value);
            }

            var o = members.Where(x => x.MemberType == MemberTypes.Field).Where(x => typeof(JClass).IsAssignableFrom((x as FieldInfo).FieldType))
                .Cast<FieldInfo>().ToList();

            o.ForEach(x => GetPath(this, root, x));
        }

        private void GetPath(object parent, string path, FieldInfo info)
        {
            parent = info.GetValue( parent);
            // The segment comes from the nested field's type rather than the field itself. A class
            // with Path "a" under root "ndi" puts "ndi.a." before its fields' paths.
            path = path + '.' + info.FieldType.GetCustomAttribute<PathAttribute>().Value;
            var members = info.FieldType.GetMembers().Where(x => x.MemberType == MemberTypes.Field);
            var cmems = members.Where(
                x => typeof(IJValue).IsAssignableFrom((x as FieldInfo).FieldType))
                .Cast<FieldInfo>();

            foreach (var item in cmems)
            {
                var value = (IJValue)item.GetValue(parent);
                var cpath = item.GetCustomAttribute<PathAttribute>().Value;
                lookup.Add($"{path}.{cpath}", value);
            }

            var o = members.Where(x => x.MemberType == MemberTypes.Field).Where(x => typeof(JClass).IsAssignableFrom((x as FieldInfo).FieldType))
                .Cast<FieldInfo>().ToList();

            o.ForEach(x => GetPath(parent, path, x));
        }

        #endregion

        #region Public Getters

        /// <summary>
        /// Each read builds a new read-only wrapper over the same dictionary, so callers can see
        /// the map but cannot change it.
        /// </summary>
        public IReadOnlyDictionary<string, IJValue> KeyValuePairs => new ReadOnlyDictionary<string, IJValue>(lookup); 

        #endregion

    }
}
