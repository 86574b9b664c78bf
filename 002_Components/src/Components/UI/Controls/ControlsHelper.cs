using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Components.UI.Controls
{
    /// <summary>
    /// Loops over items and searches up the element tree.
    /// </summary>
    public static class ControlsHelper
    {
        /// <summary>
        /// Runs <paramref name="action"/> on each item in turn.
        /// </summary>
        public static void ForEach<T>(IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        /// <summary>
        /// Runs <paramref name="body"/> on each item, at most <paramref name="degreeOfParallelism"/> at once; completes when
        /// all bodies are done. It walks a copy of the items taken at the call, so the source may change meanwhile.
        /// </summary>
        public static Task ForEachAsync<T>(IEnumerable<T> source, int degreeOfParallelism, Func<T, Task> body)
        {
            return Task.WhenAll(Partitioner.Create(source.ToList(), true).GetPartitions(degreeOfParallelism).Select(partition => Task.Run(async () =>
            {
                using (partition)
                {
                    while (partition.MoveNext())
                        await body(partition.Current);
                }
            })));
        }

        /// <summary>
        /// Walks up from <paramref name="start"/> through logical, templated and visual parents to the first T and runs
        /// <paramref name="action"/> on it.
        /// </summary>
        public static void FindSpecificParentOrTemplatedParentAndDoAction<T>(FrameworkElement start, Action<T> action) where T : class
        {
            DependencyObject current = start;
            while (current != null && !(current is T))
            {
                var element = current as FrameworkElement;
                current = element?.Parent ?? element?.TemplatedParent ?? (current is Visual ? VisualTreeHelper.GetParent(current) : null);
            }
            if (current is T found)
                action(found);
        }
    }
}
