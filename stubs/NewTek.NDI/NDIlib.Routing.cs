// STAND-IN for the NDI runtime's routing functions (see NDIlib.cs): a routing created under a name is announced in the
// machine's source list, so the find functions list it as "MACHINE (NAME)"; a change records the source it routes (no
// video is forwarded); destroying it withdraws it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

[assembly: InternalsVisibleTo("Tests")]

namespace NewTek
{
    public static partial class NDIlib
    {
        // Routing instance -> full name of the source it routes (null: none yet).
        private static readonly Dictionary<IntPtr, string> Routings = new Dictionary<IntPtr, string>();

        /// <summary>Settings of a new routing: its name (UTF-8).</summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct routing_create_t
        {
            public IntPtr p_ndi_name;
        }

        /// <summary>Creates a routing announced under its name; returns its instance handle (zero without a name).</summary>
        public static IntPtr routing_create_v2(ref routing_create_t p_create_settings, IntPtr p_config_data)
        {
            var name = Utf8ToString(p_create_settings.p_ndi_name);
            if (string.IsNullOrEmpty(name))
                return IntPtr.Zero;
            var instance = Announce(name, null);
            lock (Routings)
                Routings[instance] = null;
            return instance;
        }

        /// <summary>Routes the source (its full name) through the routing; false when the routing does not exist.</summary>
        public static bool routing_change(IntPtr p_instance, ref source_t p_source)
        {
            lock (Routings)
            {
                if (!Routings.ContainsKey(p_instance))
                    return false;
                Routings[p_instance] = Utf8ToString(p_source.p_ndi_name);
                return true;
            }
        }

        /// <summary>Withdraws the routing and forgets it.</summary>
        public static void routing_destroy(IntPtr p_instance)
        {
            lock (Routings)
                Routings.Remove(p_instance);
            Withdraw(p_instance);
        }

        /// <summary>The full name of the source the routing routes, null when none or when it does not exist.</summary>
        internal static string RoutedSource(IntPtr p_instance)
        {
            lock (Routings)
                return Routings.TryGetValue(p_instance, out var source) ? source : null;
        }
    }
}
