using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Application.NDI.Common
{
    public static class CommonExtensions
    {
        /// <summary>Hands the disposable to its owner, which disposes it with itself; returns the disposable.</summary>
        public static T AddToDisposables<T>(this T disposable, ICompositDisposable owner) where T : IDisposable
        {
            owner.Disposables.Add(disposable);
            return disposable;
        }

        /// <summary>The owner takes the disposable and disposes it with itself.</summary>
        public static void AddToDisposables(this ICompositDisposable owner, IDisposable disposable)
        {
            owner.Disposables.Add(disposable);
        }

        /// <summary>
        /// Copies the data properties that source and target share (those of every IDataDefinition interface both
        /// implement) into the target, then calls the target's AfterCopy.
        /// </summary>
        public static void CopyTo(this IDataDefinition source, object target)
        {
            CopyData(source, target);
            (target as IDataDefinition)?.AfterCopy();
        }

        internal static void CopyData(object source, object target)
        {
            foreach (var property in DataProperties(source.GetType(), target.GetType()))
            {
                property.SetValue(target, property.GetValue(source));
            }
        }

        /// <summary>The properties of the IDataDefinition interfaces that both types implement.</summary>
        internal static IEnumerable<PropertyInfo> DataProperties(Type source, Type target)
            => source.GetInterfaces()
                .Intersect(target.GetInterfaces())
                .Where(x => typeof(IDataDefinition).IsAssignableFrom(x))
                .SelectMany(x => x.GetProperties())
                .GroupBy(x => x.Name)
                .Select(x => x.First());
    }
}
