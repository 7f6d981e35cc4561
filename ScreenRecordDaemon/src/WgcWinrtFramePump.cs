using System;
using System.Runtime.InteropServices;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

/// <summary>
/// Windows Graphics Capture of one window: a capture item from WgcWinrtInterop, a free-threaded
/// frame pool on a D3D11 device, and each newest frame's surface copied to a staging texture and
/// read back as top-down BGRA. WgcWindowCapture falls back to GDI when this can't start.
/// </summary>
internal sealed class WgcWinrtFramePump : IDisposable
{
    private static readonly Guid IidDxgiDevice = new Guid("54EC77FA-1377-44E6-8C32-88FD5F44C84C");
    private static readonly Guid IidTexture2D = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    private const int DriverTypeHardware = 1;
    private const uint CreateBgraSupport = 0x20;
    private const uint SdkVersion = 7;
    private const uint UsageStaging = 3;
    private const uint CpuAccessRead = 0x20000;
    private const int MapRead = 1;

    [StructLayout(LayoutKind.Sequential)]
    private struct TextureDesc
    {
        public uint Width, Height, MipLevels, ArraySize, Format, SampleCount, SampleQuality, Usage, BindFlags, CpuAccessFlags, MiscFlags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MappedSubresource
    {
        public IntPtr Data;
        public uint RowPitch;
        public uint DepthPitch;
    }

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(IntPtr adapter, int driverType, IntPtr software, uint flags,
        IntPtr featureLevels, uint levels, uint sdkVersion, out IntPtr device, out int level, out IntPtr context);

    [DllImport("d3d11.dll")]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(IntPtr dxgiDevice, out IntPtr graphicsDevice);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DFn(IntPtr self, ref TextureDesc desc, IntPtr initial, out IntPtr texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetDescFn(IntPtr self, out TextureDesc desc);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceFn(IntPtr self, IntPtr dst, IntPtr src);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapFn(IntPtr self, IntPtr resource, uint sub, int type, uint flags, out MappedSubresource mapped);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapFn(IntPtr self, IntPtr resource, uint sub);

    private readonly object _lock = new object();
    private IntPtr _d3dDevice;
    private IntPtr _context;
    private IDirect3DDevice _device;
    private GraphicsCaptureItem _item;
    private Direct3D11CaptureFramePool _pool;
    private GraphicsCaptureSession _session;
    private SizeInt32 _poolSize;
    private IntPtr _staging;
    private uint _stagingW, _stagingH;
    private byte[] _last;

    public bool IsRunning { get; private set; }
    public string LastError { get; private set; }

    private WgcWinrtFramePump() { }

    public static bool TryStart(IntPtr hwnd, out WgcWinrtFramePump pump, out string error)
    {
        pump = null;
        error = null;
        try
        {
            if (!GraphicsCaptureSession.IsSupported())
            {
                error = "wgc-unsupported";
                return false;
            }
            var p = new WgcWinrtFramePump();
            if (!p.CreateDevice(out error) || !p.Bind(hwnd, out error))
            {
                p.Dispose();
                return false;
            }
            pump = p;
            return true;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name + ": " + ex.Message;
            return false;
        }
    }

    /// <summary>Moves capture to another window of the same session.</summary>
    public bool TryRebind(IntPtr hwnd, out string error)
    {
        lock (_lock)
        {
            CloseCapture();
            try { return Bind(hwnd, out error); }
            catch (Exception ex)
            {
                error = ex.Message;
                IsRunning = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Copies the newest frame into buffer (width x height BGRA, cropped or black-padded to fit);
    /// false when no frame has arrived yet.
    /// </summary>
    public bool TryGetLatestBgra(int width, int height, ref byte[] buffer)
    {
        lock (_lock)
        {
            if (!IsRunning || _pool == null) return false;
            try
            {
                Direct3D11CaptureFrame frame = null, next;
                while ((next = _pool.TryGetNextFrame()) != null)
                {
                    if (frame != null) frame.Dispose();
                    frame = next;
                }
                if (frame != null)
                {
                    using (frame)
                    {
                        ReadFrame(frame, width, height);
                        SizeInt32 cs = frame.ContentSize;
                        if (cs.Width != _poolSize.Width || cs.Height != _poolSize.Height)
                        {
                            _poolSize = cs;
                            _pool.Recreate(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, cs);
                        }
                    }
                }
                if (_last == null || _last.Length != width * height * 4) return false;
                if (buffer == null || buffer.Length != _last.Length) buffer = new byte[_last.Length];
                Buffer.BlockCopy(_last, 0, buffer, 0, _last.Length);
                return true;
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                IsRunning = false;
                return false;
            }
        }
    }

    private bool CreateDevice(out string error)
    {
        error = null;
        int level;
        int hr = D3D11CreateDevice(IntPtr.Zero, DriverTypeHardware, IntPtr.Zero, CreateBgraSupport, IntPtr.Zero, 0,
            SdkVersion, out _d3dDevice, out level, out _context);
        if (hr < 0) { error = "D3D11CreateDevice hr=0x" + hr.ToString("X8"); return false; }
        IntPtr dxgi;
        Guid iid = IidDxgiDevice;
        hr = Marshal.QueryInterface(_d3dDevice, ref iid, out dxgi);
        if (hr < 0) { error = "IDXGIDevice hr=0x" + hr.ToString("X8"); return false; }
        try
        {
            IntPtr inspectable;
            hr = CreateDirect3D11DeviceFromDXGIDevice(dxgi, out inspectable);
            if (hr < 0) { error = "CreateDirect3D11DeviceFromDXGIDevice hr=0x" + hr.ToString("X8"); return false; }
            try { _device = (IDirect3DDevice)Marshal.GetObjectForIUnknown(inspectable); }
            finally { Marshal.Release(inspectable); }
        }
        finally
        {
            Marshal.Release(dxgi);
        }
        return true;
    }

    private bool Bind(IntPtr hwnd, out string error)
    {
        GraphicsCaptureItem item;
        if (!WgcWinrtInterop.TryCreateItemForWindow(hwnd, out item, out error)) return false;
        _item = item;
        _poolSize = item.Size;
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
        _session = _pool.CreateCaptureSession(item);
        _item.Closed += delegate { IsRunning = false; LastError = "capture-item-closed"; };
        _session.StartCapture();
        IsRunning = true;
        return true;
    }

    private void ReadFrame(Direct3D11CaptureFrame frame, int width, int height)
    {
        string detail;
        IntPtr tex = WgcWinrtInterop.TryGetDxgiInterface(frame.Surface, IidTexture2D, out detail);
        if (tex == IntPtr.Zero) throw new InvalidOperationException("surface: " + detail);
        try
        {
            TextureDesc desc;
            VTable<GetDescFn>(tex, 10)(tex, out desc);
            EnsureStaging(desc);
            VTable<CopyResourceFn>(_context, 47)(_context, _staging, tex);
            MappedSubresource map;
            int hr = VTable<MapFn>(_context, 14)(_context, _staging, 0, MapRead, 0, out map);
            if (hr < 0) throw new InvalidOperationException("Map hr=0x" + hr.ToString("X8"));
            try
            {
                int need = width * height * 4;
                if (_last == null || _last.Length != need) _last = new byte[need];
                else Array.Clear(_last, 0, need);
                int rows = Math.Min(height, (int)desc.Height);
                int rowBytes = Math.Min(width, (int)desc.Width) * 4;
                for (int y = 0; y < rows; y++)
                    Marshal.Copy(map.Data + y * (int)map.RowPitch, _last, y * width * 4, rowBytes);
            }
            finally
            {
                VTable<UnmapFn>(_context, 15)(_context, _staging, 0);
            }
        }
        finally
        {
            Marshal.Release(tex);
        }
    }

    private void EnsureStaging(TextureDesc src)
    {
        if (_staging != IntPtr.Zero && _stagingW == src.Width && _stagingH == src.Height) return;
        ReleaseStaging();
        var desc = new TextureDesc
        {
            Width = src.Width, Height = src.Height, MipLevels = 1, ArraySize = 1, Format = src.Format,
            SampleCount = 1, Usage = UsageStaging, CpuAccessFlags = CpuAccessRead
        };
        int hr = VTable<CreateTexture2DFn>(_d3dDevice, 5)(_d3dDevice, ref desc, IntPtr.Zero, out _staging);
        if (hr < 0) throw new InvalidOperationException("CreateTexture2D hr=0x" + hr.ToString("X8"));
        _stagingW = src.Width;
        _stagingH = src.Height;
    }

    private static T VTable<T>(IntPtr com, int slot) where T : class
    {
        IntPtr vtbl = Marshal.ReadIntPtr(com);
        return Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(vtbl, slot * IntPtr.Size), typeof(T)) as T;
    }

    private void ReleaseStaging()
    {
        if (_staging != IntPtr.Zero) Marshal.Release(_staging);
        _staging = IntPtr.Zero;
    }

    private void CloseCapture()
    {
        IsRunning = false;
        try { if (_session != null) _session.Dispose(); } catch { }
        try { if (_pool != null) _pool.Dispose(); } catch { }
        _session = null;
        _pool = null;
        _item = null;
    }

    public void Dispose()
    {
        lock (_lock)
        {
            CloseCapture();
            ReleaseStaging();
            try { if (_device != null) _device.Dispose(); } catch { }
            _device = null;
            if (_context != IntPtr.Zero) Marshal.Release(_context);
            if (_d3dDevice != IntPtr.Zero) Marshal.Release(_d3dDevice);
            _context = IntPtr.Zero;
            _d3dDevice = IntPtr.Zero;
        }
    }
}
