using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace Application.NDI.Common.Bindable
{
    public static class BindableExtensions
    {
        /// <summary>Copies the data properties that source and target share (see CommonExtensions.CopyTo) into the target.</summary>
        public static void ReactiveCopy(this ReactiveObject source, object target)
        {
            CommonExtensions.CopyData(source, target);
        }

        /// <summary>
        /// Keeps the target following the source: each change of a data property the two share is written into the
        /// target until the result is disposed. skipInitial: the current values are not copied first (they already match).
        /// </summary>
        public static IDisposable ReactiveBindOneWay(this ReactiveObject source, ReactiveObject target, bool skipInitial)
        {
            if (target is null)
            {
                return Disposable.Empty;
            }
            var properties = CommonExtensions.DataProperties(source.GetType(), target.GetType()).ToDictionary(x => x.Name);
            if (!skipInitial)
            {
                source.ReactiveCopy(target);
            }
            return source.Changed
                .Where(x => properties.ContainsKey(x.PropertyName))
                .Subscribe(x => properties[x.PropertyName].SetValue(target, properties[x.PropertyName].GetValue(source)));
        }
    }
}
