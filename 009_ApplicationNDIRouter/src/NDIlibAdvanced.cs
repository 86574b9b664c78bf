/*
 * Binds the native Advanced routing library through P/Invoke and gives each native function a
 * managed wrapper. Each entry point is declared twice, once against the x64 DLL and once against
 * the x86 DLL. Each public wrapper picks between them at call time by testing IntPtr.Size == 8.
 * DllImport resolves a library only when one of its functions is first called, so a process going
 * through these wrappers needs only the DLL that matches its bitness. The routing calls work on
 * the handle returned by routing_create_v2, and routing_destroy hands that handle back.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Application.NDI.Router
{
  /// <summary>
  /// On the full .NET Framework this attribute removes the per-call security stack walk on native
  /// calls; modern .NET ignores it.
  /// </summary>
  [SuppressUnmanagedCodeSecurity]
  public static class NDIlibAdvanced
  {
    /// <summary>
    /// Raw native declarations, kept internal so callers go through the bitness-selecting wrappers.
    /// ExactSpelling makes the runtime look up each EntryPoint name exactly as written, without
    /// trying A or W suffixed variants.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    internal static class UnsafeNativeMethods
    {
      #region library
      /// <summary>
      /// MarshalAs U1 reads the native result as a one-byte boolean; without it the default bool
      /// marshaling would read a four-byte value.
      /// </summary>
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_initialize", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool initialize_64();
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_initialize", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool initialize_32();
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_destroy", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void destroy_64();
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_destroy", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void destroy_32();
      /// <summary>
      /// Returns the raw native pointer; no string conversion happens at this level.
      /// </summary>
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_version", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern IntPtr version_64();
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_version", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern IntPtr version_32();
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_is_supported_CPU", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool is_supported_CPU_64();
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_is_supported_CPU", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool is_supported_CPU_32();
      #endregion library

      #region routing
      /// <summary>
      /// The settings struct is passed by reference, so the native function receives the address of
      /// the caller's struct.
      /// </summary>
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_create_v2", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern IntPtr routing_create_v2_64(ref NDIlibAdvanced.routing_create_t p_create_settings, IntPtr p_config_data);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_create_v2", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern IntPtr routing_create_v2_32(ref NDIlibAdvanced.routing_create_t p_create_settings, IntPtr p_config_data);
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_destroy", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void routing_destroy_64(IntPtr p_instance);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_destroy", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void routing_destroy_32(IntPtr p_instance);
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_change", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool routing_change_64(IntPtr p_instance, ref NDIlibAdvanced.source_t p_source);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_change", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool routing_change_32(IntPtr p_instance, ref NDIlibAdvanced.source_t p_source);
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_clear", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool routing_clear_64(IntPtr p_instance);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_clear", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      [return: MarshalAs(UnmanagedType.U1)]
      internal static extern bool routing_clear_32(IntPtr p_instance);
      /// <summary>
      /// Both variants return a 32-bit int regardless of process bitness.
      /// </summary>
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_get_no_connections", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern int routing_get_no_connections_64(IntPtr p_instance, uint timeout_in_ms);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_get_no_connections", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern int routing_get_no_connections_32(IntPtr p_instance, uint timeout_in_ms);
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_get_source_name", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern IntPtr routing_get_source_name_64(IntPtr p_instance);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_get_source_name", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern IntPtr routing_get_source_name_32(IntPtr p_instance);
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_add_connection_metadata", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void routing_add_connection_metadata_64(IntPtr p_instance, ref NDIlibAdvanced.metadata_frame_t p_metadata);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_add_connection_metadata", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void routing_add_connection_metadata_32(IntPtr p_instance, ref NDIlibAdvanced.metadata_frame_t p_metadata);
      [DllImport("Processing.NDI.Lib.Advanced.x64.dll", EntryPoint = "NDIlib_routing_clear_connection_metadata", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void routing_clear_connection_metadata_64(IntPtr p_instance);
      [DllImport("Processing.NDI.Lib.Advanced.x86.dll", EntryPoint = "NDIlib_routing_clear_connection_metadata", CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
      internal static extern void routing_clear_connection_metadata_32(IntPtr p_instance);
      #endregion routing
    }

    /// <summary>
    /// IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one. For example, a 32-bit process
    /// takes the else branch and only ever binds the x86 DLL.
    /// </summary>
    public static bool initialize() => (IntPtr.Size == 8) ? UnsafeNativeMethods.initialize_64() : UnsafeNativeMethods.initialize_32();
    public static void destroy() { if (IntPtr.Size == 8) UnsafeNativeMethods.destroy_64(); else UnsafeNativeMethods.destroy_32(); }
    /// <summary>
    /// Unlike routing_get_source_name, this hands back the unconverted pointer, so the caller must
    /// turn it into a string.
    /// </summary>
    public static IntPtr version() => (IntPtr.Size == 8) ? UnsafeNativeMethods.version_64() : UnsafeNativeMethods.version_32();
    public static bool is_supported_CPU() => (IntPtr.Size == 8) ? UnsafeNativeMethods.is_supported_CPU_64() : UnsafeNativeMethods.is_supported_CPU_32();

    #region routing
    /// <summary>
    /// Sequential layout keeps the fields in declaration order. That order and the field types must
    /// match the native struct, because its address is passed straight to native code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct routing_create_t
    {
      /// <summary>
      /// The struct holds only native pointers, not managed strings. Marshaling therefore neither
      /// allocates nor frees this text; the caller supplies that memory and owns it.
      /// </summary>
      public IntPtr p_ndi_name;
      public IntPtr p_groups;
    }

    /// <summary>
    /// Passed by reference to routing_change to name the source; both fields are native pointers
    /// provided by the caller.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct source_t
    {
      public IntPtr p_ndi_name;
      public IntPtr p_url_address;
    }

    /// <summary>
    /// All three fields are blittable, so the struct keeps the same layout in managed and native
    /// memory. Padding before timecode follows the normal alignment for Int64 on the running
    /// platform.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct metadata_frame_t
    {
      /// <summary>
      /// Must be kept consistent with the buffer at p_data by the caller; nothing here checks or
      /// derives it.
      /// </summary>
      public int length;
      public Int64 timecode;
      public IntPtr p_data;
    }

    /// <summary>
    /// The returned IntPtr is the instance handle that every other routing_ wrapper takes as
    /// p_instance. The extra ref on the wrapper lets the native side see the caller's own struct,
    /// not a copy made inside the wrapper.
    /// </summary>
    public static IntPtr routing_create_v2(ref NDIlibAdvanced.routing_create_t p_create_settings, IntPtr p_config_data) => (IntPtr.Size == 8) ?
      UnsafeNativeMethods.routing_create_v2_64(ref p_create_settings, p_config_data) : UnsafeNativeMethods.routing_create_v2_32(ref p_create_settings, p_config_data);

    /// <summary>
    /// Written as a statement rather than an expression because the native call returns nothing. It
    /// releases a handle from routing_create_v2.
    /// </summary>
    public static void routing_destroy(IntPtr p_instance)
    {
      if (IntPtr.Size == 8) UnsafeNativeMethods.routing_destroy_64(p_instance);
      else UnsafeNativeMethods.routing_destroy_32(p_instance);
    }

    /// <summary>
    /// The native boolean result is passed through unchanged; the wrapper adds no error handling.
    /// </summary>
    public static bool routing_change(IntPtr p_instance, ref NDIlibAdvanced.source_t p_source) => (IntPtr.Size == 8) ?
      UnsafeNativeMethods.routing_change_64(p_instance, ref p_source) : UnsafeNativeMethods.routing_change_32(p_instance, ref p_source);

    /// <summary>
    /// Takes only the handle; there is no source argument, unlike routing_change.
    /// </summary>
    public static bool routing_clear(IntPtr p_instance) => (IntPtr.Size == 8) ? UnsafeNativeMethods.routing_clear_64(p_instance) : UnsafeNativeMethods.routing_clear_32(p_instance);

    /// <summary>
    /// Passes the timeout straight through as an unsigned millisecond count, so a negative value
    /// cannot be expressed.
    /// </summary>
    public static Int32 routing_get_no_connections(IntPtr p_instance, uint timeout_in_ms) => (IntPtr.Size == 8) ? 
      UnsafeNativeMethods.routing_get_no_connections_64(p_instance, timeout_in_ms) : UnsafeNativeMethods.routing_get_no_connections_32(p_instance, timeout_in_ms);

    /// <summary>
    /// Picks the pointer by bitness, then copies the UTF-8 text into a managed string. A zero
    /// pointer yields null rather than an empty string, so callers should handle null.
    /// </summary>
    public static string routing_get_source_name(IntPtr p_instance) => Marshal.PtrToStringUTF8((IntPtr.Size == 8) ?
      UnsafeNativeMethods.routing_get_source_name_64(p_instance) : UnsafeNativeMethods.routing_get_source_name_32(p_instance));

    /// <summary>
    /// The frame is forwarded by reference; its length, timecode and data pointer are not validated
    /// here.
    /// </summary>
    public static void routing_add_connection_metadata(IntPtr p_instance, ref NDIlibAdvanced.metadata_frame_t p_metadata) { if (IntPtr.Size == 8) UnsafeNativeMethods.routing_add_connection_metadata_64(p_instance, ref p_metadata); else UnsafeNativeMethods.routing_add_connection_metadata_32(p_instance, ref p_metadata); }

    /// <summary>
    /// Same dispatch pattern as routing_destroy: a void native call chosen by IntPtr.Size, with no
    /// result to return.
    /// </summary>
    public static void routing_clear_connection_metadata(IntPtr p_instance) { if (IntPtr.Size == 8) UnsafeNativeMethods.routing_clear_connection_metadata_64(p_instance); else UnsafeNativeMethods.routing_clear_connection_metadata_32(p_instance); }
    #endregion routing
  }
}
