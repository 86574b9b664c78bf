using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;

namespace Application.NDI.Common.Services
{
    /// <summary>Values the parts of the program share by key, with a notice of each change.</summary>
    public sealed class KeyValueService : ISingletonService
    {
        private readonly ConcurrentDictionary<string, object> m_values = new ConcurrentDictionary<string, object>();
        private readonly Subject<(string Key, object Value)> m_changes = new Subject<(string, object)>();

        public void SetValue<T>(string key, T value)
        {
            m_values[key] = value;
            lock (m_changes)
            {
                m_changes.OnNext((key, value));
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            var found = m_values.TryGetValue(key, out var stored) && stored is T;
            value = found ? (T)stored : default;
            return found;
        }

        /// <summary>Calls onChange with each later value of the key.</summary>
        public IDisposable Subscribe<T>(string key, Action<T> onChange)
            => m_changes.Where(x => x.Key == key && x.Value is T).Subscribe(x => onChange((T)x.Value));
    }
}
