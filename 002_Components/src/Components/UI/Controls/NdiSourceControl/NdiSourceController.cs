using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using NewTek;

namespace Components.UI.Controls.NdiSourceControl
{
    /// <summary>
    /// The NDI sources of the network, found through the NDI runtime and shared by all source lists of the program.
    /// </summary>
    public static class NdiSourceController
    {
        private static readonly object RefreshLock = new object();
        private static IntPtr _finder;
        private static List<KeyValuePair<string, List<SourceItem>>> _currentSources = new List<KeyValuePair<string, List<SourceItem>>>();

        /// <summary>
        /// Raised by a refresh that found sources not seen by the refresh before it; hands on the new items.
        /// </summary>
        public static event EventHandler<List<SourceItem>> SourcesAdded;

        /// <summary>
        /// The sources seen by the last refresh, keyed by full name.
        /// </summary>
        public static List<KeyValuePair<string, List<SourceItem>>> GetCurrentSources
        {
            get
            {
                lock (RefreshLock)
                    return _currentSources.ToList();
            }
        }

        /// <summary>
        /// Asks the NDI runtime for the sources it sees now. A source already listed keeps its item.
        /// </summary>
        public static void RefreshSourceList()
        {
            var added = new List<SourceItem>();
            lock (RefreshLock)
            {
                if (_finder == IntPtr.Zero)
                {
                    var settings = new NDIlib.find_create_t { show_local_sources = true };
                    _finder = NDIlib.find_create_v2(ref settings);
                }
                var sources = NDIlib.find_get_current_sources(_finder, out uint count);
                var size = Marshal.SizeOf<NDIlib.source_t>();
                var names = new List<string>();
                for (int i = 0; i < count; i++)
                    names.Add(Marshal.PtrToStringUTF8(Marshal.PtrToStructure<NDIlib.source_t>(sources + i * size).p_ndi_name));
                var known = _currentSources.ToDictionary(pair => pair.Key, pair => pair.Value);
                var current = new List<KeyValuePair<string, List<SourceItem>>>();
                foreach (var name in names.Distinct())
                {
                    if (!known.TryGetValue(name, out var items))
                    {
                        items = new List<SourceItem> { new SourceItem { FullName = name } };
                        added.AddRange(items);
                    }
                    current.Add(new KeyValuePair<string, List<SourceItem>>(name, items));
                }
                _currentSources = current;
            }
            if (added.Count > 0)
                SourcesAdded?.Invoke(null, added);
        }

        /// <summary>
        /// Refreshes the source list every <paramref name="milliseconds"/> until the returned object is disposed.
        /// </summary>
        public static IDisposable StartAutoRefresh(int milliseconds)
        {
            return new Timer(_ => RefreshSourceList(), null, 0, milliseconds);
        }
    }
}
