/*
 * Turns a window handle into a WinRT GraphicsCaptureItem through the capture item interop factory,
 * and extracts native interface pointers from WinRT objects. TryGetDxgiInterface first asks the
 * object directly for the requested interface. If that fails, it obtains the DXGI access interface
 * and calls its GetInterface method through a raw vtable slot. Every COM reference acquired along
 * the way is released on exit, except the returned pointer, which belongs to the caller.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Capture;

/// <summary>
/// Bridges WinRT capture objects to their native interfaces.
///
/// Creates a GraphicsCaptureItem for an HWND through the interop
/// activation factory, and extracts a native DXGI interface from a
/// WinRT surface: first by a direct QueryInterface, then through
/// IDirect3DDxgiInterfaceAccess::GetInterface.
/// </summary>
internal static class WgcWinrtInterop {
    private static readonly Guid IidGraphicsCaptureItem =
        new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");

    private static readonly Guid IidDxgiInterfaceAccess =
        new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetInterfaceVtbl(IntPtr self, ref Guid iid, out IntPtr ppv);

    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [System.Runtime.InteropServices.Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    private interface IGraphicsCaptureItemInterop {
        /// <summary>
        /// These methods are called by vtable position after the IUnknown slots, so their order
        /// must not change.
        /// </summary>
        IntPtr CreateForWindow([In] IntPtr window, [In] ref Guid iid);
        IntPtr CreateForMonitor([In] IntPtr monitor, [In] ref Guid iid);
    }

    /// <summary>Create GraphicsCaptureItem for an HWND (WGC interop).</summary>
    public static bool TryCreateItemForWindow(IntPtr hwnd, out GraphicsCaptureItem item, out string error) {
        item = null;
        error = null;
        if (hwnd == IntPtr.Zero) {
            error = "hwnd-zero";
            return false;
        }
        try {
            IActivationFactory fac = WindowsRuntimeMarshal.GetActivationFactory(typeof(GraphicsCaptureItem));
            IGraphicsCaptureItemInterop interop = (IGraphicsCaptureItemInterop)fac;
            Guid iidItem = IidGraphicsCaptureItem;
            // The returned pointer carries a reference owned by this code. GetObjectForIUnknown
            // adds its own reference, so the Release below balances only the one returned here.
            IntPtr ppv = interop.CreateForWindow(hwnd, ref iidItem);
            if (ppv == IntPtr.Zero) {
                error = "CreateForWindow-null";
                return false;
            }
            try {
                item = (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(ppv);
            } finally {
                Marshal.Release(ppv);
            }
            if (item == null) {
                error = "CreateForWindow-cast";
                return false;
            }
            return true;
        } catch (Exception ex) {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Same lookup as TryGetDxgiInterface, with the failure detail discarded; IntPtr.Zero means
    /// failure.
    /// </summary>
    public static IntPtr GetDxgiInterface(object winrtObject, Guid iid) {
        string err;
        return TryGetDxgiInterface(winrtObject, iid, out err);
    }

    /// <summary>
    /// A nonzero result is an AddRef'd interface pointer that the caller must Release. Every
    /// failure returns IntPtr.Zero and describes the step that failed in detail.
    /// </summary>
    public static IntPtr TryGetDxgiInterface(object winrtObject, Guid iid, out string detail) {
        detail = null;
        if (winrtObject == null) {
            detail = "surface-null";
            return IntPtr.Zero;
        }
        IntPtr punk;
        try {
            punk = Marshal.GetIUnknownForObject(winrtObject);
        } catch (Exception ex) {
            detail = "GetIUnknown: " + ex.Message;
            return IntPtr.Zero;
        }
        if (punk == IntPtr.Zero) {
            detail = "GetIUnknown-zero";
            return IntPtr.Zero;
        }
        try {
            IntPtr ppv;
            Guid iidReq = iid;
            int hr = Marshal.QueryInterface(punk, ref iidReq, out ppv);
            // A successful direct QueryInterface already holds a reference for the caller, so it
            // is returned without Release.
            if (hr >= 0 && ppv != IntPtr.Zero) return ppv;
            Guid iidAccess = IidDxgiInterfaceAccess;
            IntPtr access;
            hr = Marshal.QueryInterface(punk, ref iidAccess, out access);
            if (hr < 0 || access == IntPtr.Zero) {
                detail = "QI-access hr=0x" + hr.ToString("X8") + " type=" + winrtObject.GetType().FullName;
                return IntPtr.Zero;
            }
            try {
                IntPtr vtbl = Marshal.ReadIntPtr(access);
                // GetInterface sits in slot 3, right after QueryInterface, AddRef and Release. The
                // slot offset is therefore three pointer sizes, which is 24 bytes in a 64-bit
                // process.
                IntPtr pfn = Marshal.ReadIntPtr(vtbl, 3 * IntPtr.Size);
                GetInterfaceVtbl d = (GetInterfaceVtbl)Marshal.GetDelegateForFunctionPointer(
                    pfn, typeof(GetInterfaceVtbl));
                Guid iidTarget = iid;
                IntPtr outPtr;
                hr = d(access, ref iidTarget, out outPtr);
                if (hr < 0 || outPtr == IntPtr.Zero) {
                    detail = "GetInterface hr=0x" + hr.ToString("X8");
                    return IntPtr.Zero;
                }
                return outPtr;
            } finally {
                Marshal.Release(access);
            }
        } finally {
            Marshal.Release(punk);
        }
    }
}
