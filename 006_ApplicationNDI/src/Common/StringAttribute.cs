/*
 * Base for attributes that each carry one string, set by the derived attribute's constructor and
 * read through Value.
 */
using System;

namespace Application.NDI.Common
{
    /// <summary>An attribute that carries one string.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public abstract class StringAttribute : Attribute
    {
        /// <summary>
        /// Fixed at construction; null if null is passed.
        /// </summary>
        public string Value { get; }

        protected StringAttribute(string value)
        {
            Value = value;
        }
    }
}
