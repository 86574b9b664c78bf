/*
 * Gives a typed view of one JSON property: reads convert its token to T, writes replace it, and
 * writing null stores the default given at construction.
 */
using Newtonsoft.Json.Linq;

namespace PrisaDex.NdiGroupEditor.Serialization
{
    public class JValue<T> : IJValue
    {
        #region Properties

        /// <summary>
        /// Stays unset until NdiConfig.Load binds it, so reading Value before loading throws
        /// NullReferenceException.
        /// </summary>
        public JProperty BackingProperty { get; set; } = null!;

        public JToken BackingValue
        {
            get => BackingProperty.Value;
            set => BackingProperty.Value = value;
        }

        public T? Value { 
            get => BackingValue.ToObject<T>(); 
            set
            {
                if (value is not null)
                    BackingProperty.Value = JToken.FromObject(value);
                else
                    BackingProperty.Value = JToken.FromObject(DefaultValue);
            }
        }

        public object DefaultValue { get; private set; }
        #endregion

        #region Constructors

        public JValue(T value) => DefaultValue = value!;

        #endregion
    }
}
