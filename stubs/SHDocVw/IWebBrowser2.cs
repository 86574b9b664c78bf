// STAND-IN DECLARATION for the web browser control's COM interface from "Microsoft Internet Controls" (SHDocVw),
// whose interop assembly no package serves. It declares only the members Browser_Dialog calls; they are reached
// through IDispatch by their dispatch ids, so the browser control's own object answers them.
using System.Runtime.InteropServices;

namespace SHDocVw
{
    [ComImport, Guid("D30C1661-CDAF-11D0-8A3E-00C04FC9E26E"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IWebBrowser2
    {
        /// <summary>Stops the current navigation or download.</summary>
        [DispId(106)]
        void Stop();

        /// <summary>Whether the browser shows no dialog boxes (script errors among them).</summary>
        [DispId(551)]
        bool Silent { get; set; }
    }
}
