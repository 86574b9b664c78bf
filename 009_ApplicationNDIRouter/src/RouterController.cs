using System;
using System.Runtime.InteropServices;
using NewTek;

namespace Application.NDI.Router
{
    /// <summary>Holds an output's routing in the NDI runtime: a source announced under the routing name that forwards another.</summary>
    public class RouterController
    {
        public IntPtr RoutingInstancePtr { get; set; }

        /// <summary>Routes the source (full name, null for none), creating the routing under its name first when there is none.</summary>
        public void Route(string routingName, string sourceFullName)
        {
            if (RoutingInstancePtr == IntPtr.Zero)
            {
                if (string.IsNullOrEmpty(routingName))
                    return;
                var createSettings = new NDIlib.routing_create_t { p_ndi_name = Marshal.StringToCoTaskMemUTF8(routingName) };
                RoutingInstancePtr = NDIlib.routing_create_v2(ref createSettings, IntPtr.Zero);
                Marshal.FreeCoTaskMem(createSettings.p_ndi_name);
            }

            var source = new NDIlib.source_t { p_ndi_name = Marshal.StringToCoTaskMemUTF8(sourceFullName) };
            NDIlib.routing_change(RoutingInstancePtr, ref source);
            Marshal.FreeCoTaskMem(source.p_ndi_name);
        }

        public void Destroy()
        {
            if (RoutingInstancePtr == IntPtr.Zero)
                return;
            NDIlib.routing_destroy(RoutingInstancePtr);
            RoutingInstancePtr = IntPtr.Zero;
        }
    }
}
