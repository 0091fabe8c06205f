/*
 * Screen capture into a BGRA FrameSurface. DxgiCapturer uses desktop duplication on the monitor's
 * adapter and output, copying each new frame through a staging texture; GdiCapturer copies the
 * monitor's rectangle from the screen with BitBlt, for desktops duplication can't reach. Neither
 * takes the pointer, which FrameSurface.WithCursor draws in.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using RemoteConnect.Windows.Interop;

namespace RemoteConnect.Windows.Agent;

/// <summary>
/// Frame means surface.Pixels now holds a new picture; Timeout means nothing new arrived, which for
/// DXGI includes a pointer-only update; Lost covers DXGI access loss and every GDI failure path.
/// </summary>
internal enum CaptureResult { Frame, Timeout, Lost }

internal interface IScreenCapturer : IDisposable
{
    string Name { get; }
    /// <summary>
    /// Implementations write into surface.Pixels and leave the pointer out; only the DXGI one waits
    /// on timeoutMs.
    /// </summary>
    CaptureResult Capture(FrameSurface surface, int timeoutMs);
}

/// <summary>A top-down BGRA picture, four bytes a pixel with no row padding. WithCursor draws the
/// pointer on a copy in a DIB section kept until Dispose, so Pixels stays as captured.</summary>
internal sealed class FrameSurface(int width, int height) : IDisposable
{
    /// <summary>
    /// The device context, the DIB section and its pixel memory are all made on the first
    /// WithCursor call and freed only by Dispose.
    /// </summary>
    private IntPtr _dc, _bitmap, _bits;

    public int Width { get; } = width;
    public int Height { get; } = height;
    public int Stride => Width * 4;
    /// <summary>
    /// There is no row padding: 1920 by 1080 gives a 7680-byte stride and 8,294,400 bytes.
    /// </summary>
    public byte[] Pixels { get; } = new byte[width * height * 4];

    /// <summary>The picture with the current pointer drawn at its place; left and top are the
    /// picture's corner on the virtual screen.</summary>
    public unsafe ReadOnlySpan<byte> WithCursor(int left, int top)
    {
        if (_dc == IntPtr.Zero)
        {
            _dc = GdiCapturer.CreateCompatibleDC(IntPtr.Zero);
            // A negative height asks GDI for a top-down DIB, so its rows line up with Pixels and
            // one flat copy fits.
            var header = new GdiCapturer.BitmapInfoHeader
            {
                Size = sizeof(GdiCapturer.BitmapInfoHeader), Width = Width, Height = -Height, Planes = 1, BitCount = 32,
            };
            _bitmap = GdiCapturer.CreateDIBSection(_dc, ref header, 0, out _bits, IntPtr.Zero, 0);
            GdiCapturer.SelectObject(_dc, _bitmap);
        }
        // If the DIB could not be made, the bare picture is returned without a pointer.
        if (_bits == IntPtr.Zero) return Pixels;
        // The returned span aliases this DIB memory, so the next WithCursor call overwrites it and
        // it must not be used after Dispose.
        var drawn = new Span<byte>((void*)_bits, Pixels.Length);
        Pixels.CopyTo(drawn);
        var cursor = new Native.CURSORINFO { cbSize = sizeof(Native.CURSORINFO) };
        if (Native.GetCursorInfo(ref cursor) && (cursor.flags & Native.CURSOR_SHOWING) != 0
            && Native.GetIconInfo(cursor.hCursor, out var icon))
        {
            // GetIconInfo hands back copies of the cursor's bitmaps, which the caller deletes.
            GdiCapturer.DeleteObject(icon.hbmMask);
            GdiCapturer.DeleteObject(icon.hbmColor);
            // Subtracting the picture's corner and the hotspot turns the screen position into a
            // draw position: a pointer at (2000, 300) with hotspot (1, 1) on a monitor at (1920,
            // 0) is drawn at (79, 299).
            Native.DrawIconEx(_dc, cursor.x - left - icon.xHotspot, cursor.y - top - icon.yHotspot, cursor.hCursor,
                0, 0, 0, IntPtr.Zero, Native.DI_NORMAL);
            // GDI may batch drawing, so it is flushed before the bits are read back through the
            // span.
            Native.GdiFlush();
        }
        return drawn;
    }

    public void Dispose()
    {
        if (_dc != IntPtr.Zero) GdiCapturer.DeleteDC(_dc);
        if (_bitmap != IntPtr.Zero) GdiCapturer.DeleteObject(_bitmap);
    }
}

internal sealed class DxgiCapturer : IScreenCapturer
{
    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly IDXGIOutputDuplication _duplication;
    private readonly ID3D11Texture2D _staging;
    private readonly MonitorInfo _monitor;

    public DxgiCapturer(MonitorInfo monitor)
    {
        _monitor = monitor;
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        factory.EnumAdapters1((uint)monitor.AdapterIndex, out var adapter).CheckError();
        using (adapter)
        {
            // The device is made on the monitor's own adapter, which is why the driver type is
            // Unknown, and that adapter's output is then duplicated onto this device.
            D3D11.D3D11CreateDevice(adapter, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0, FeatureLevel.Level_10_0], out _device!, out _context!).CheckError();
            adapter.EnumOutputs((uint)monitor.OutputIndex, out var output).CheckError();
            using (output)
            using (var output1 = output.QueryInterface<IDXGIOutput1>())
                _duplication = output1.DuplicateOutput(_device);
        }
        // This CPU-readable texture is sized to the monitor, and each frame is copied into it so
        // the CPU can map it.
        _staging = _device.CreateTexture2D(new Texture2DDescription
        {
            Width = (uint)monitor.Width,
            Height = (uint)monitor.Height,
            MipLevels = 1,
            ArraySize = 1,
            Format = Format.B8G8R8A8_UNorm,
            SampleDescription = new SampleDescription(1, 0),
            Usage = ResourceUsage.Staging,
            CPUAccessFlags = CpuAccessFlags.Read,
        });
    }

    public string Name => "DXGI";

    public unsafe CaptureResult Capture(FrameSurface surface, int timeoutMs)
    {
        // Blocks for up to timeoutMs; WaitTimeout and AccessLost come back as results, and any
        // other failure throws from CheckError.
        var result = _duplication.AcquireNextFrame((uint)timeoutMs, out var info, out var resource);
        if (result == Vortice.DXGI.ResultCode.WaitTimeout) return CaptureResult.Timeout;
        if (result == Vortice.DXGI.ResultCode.AccessLost) return CaptureResult.Lost;
        result.CheckError();
        try
        {
            // A pointer-only update brings no new picture.
            if (info.LastPresentTime == 0) return CaptureResult.Timeout;
            using var texture = resource.QueryInterface<ID3D11Texture2D>();
            _context.CopyResource(_staging, texture);
            var mapped = _context.Map(_staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
            try
            {
                // Copies the overlap of surface and monitor row by row because RowPitch can exceed
                // width times four: a 1920 by 1080 surface over a 2560 by 1440 monitor takes 1080
                // rows of 7680 bytes.
                var rows = Math.Min(surface.Height, _monitor.Height);
                var bytes = Math.Min(surface.Stride, _monitor.Width * 4);
                for (var y = 0; y < rows; y++)
                    new ReadOnlySpan<byte>((byte*)mapped.DataPointer + (nint)y * mapped.RowPitch, bytes)
                        .CopyTo(surface.Pixels.AsSpan(y * surface.Stride));
            }
            finally { _context.Unmap(_staging, 0); }
            return CaptureResult.Frame;
        }
        finally
        {
            resource.Dispose();
            // Runs on every path after a successful acquire, including the pointer-only return,
            // because a frame left unreleased keeps the next AcquireNextFrame from succeeding.
            _duplication.ReleaseFrame();
        }
    }

    public void Dispose()
    {
        _staging.Dispose();
        _duplication.Dispose();
        _context.Dispose();
        _device.Dispose();
    }
}

/// <summary>
/// Holds no handles between calls: each Capture gets the screen DC, makes a DIB and frees both
/// before returning, so Dispose has nothing to do.
/// </summary>
internal sealed class GdiCapturer(MonitorInfo monitor) : IScreenCapturer
{
    private const int SrcCopy = 0x00CC0020, CaptureBlt = 0x40000000;

    public string Name => "GDI";

    public unsafe CaptureResult Capture(FrameSurface surface, int timeoutMs)
    {
        // The screen DC spans the virtual screen, so monitor.Left and Top pick this monitor's
        // corner as the copy source.
        var screen = GetDC(IntPtr.Zero);
        if (screen == IntPtr.Zero) return CaptureResult.Lost;
        var memory = CreateCompatibleDC(screen);
        var header = new BitmapInfoHeader
        {
            Size = sizeof(BitmapInfoHeader), Width = surface.Width, Height = -surface.Height, Planes = 1, BitCount = 32,
        };
        var bitmap = CreateDIBSection(memory, ref header, 0, out var bits, IntPtr.Zero, 0);
        try
        {
            if (bitmap == IntPtr.Zero) return CaptureResult.Lost;
            // The previous object is selected back before the finally block deletes the bitmap,
            // since GDI should not delete a bitmap still selected into a DC.
            var previous = SelectObject(memory, bitmap);
            var copied = BitBlt(memory, 0, 0, surface.Width, surface.Height, screen, monitor.Left, monitor.Top, SrcCopy | CaptureBlt);
            SelectObject(memory, previous);
            if (!copied) return CaptureResult.Lost;
            // 32-bit DIB rows need no padding, so the DIB's memory holds exactly Pixels.Length
            // bytes to copy.
            new ReadOnlySpan<byte>((void*)bits, surface.Pixels.Length).CopyTo(surface.Pixels);
            return CaptureResult.Frame;
        }
        finally
        {
            if (bitmap != IntPtr.Zero) DeleteObject(bitmap);
            DeleteDC(memory);
            ReleaseDC(IntPtr.Zero, screen);
        }
    }

    public void Dispose() { }

    /// <summary>
    /// Sequential layout keeps the field order GDI reads; Size is set with sizeof and the remaining
    /// fields stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BitmapInfoHeader
    {
        public int Size, Width, Height;
        public short Planes, BitCount;
        public int Compression, SizeImage, XPelsPerMeter, YPelsPerMeter, ClrUsed, ClrImportant;
    }

    [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window, IntPtr dc);
    /// <summary>
    /// These imports are internal so FrameSurface can use the same declarations for its cursor DIB.
    /// </summary>
    [DllImport("gdi32.dll")] internal static extern IntPtr CreateCompatibleDC(IntPtr dc);
    [DllImport("gdi32.dll")] internal static extern bool DeleteDC(IntPtr dc);
    [DllImport("gdi32.dll")] internal static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader info, uint usage, out IntPtr bits, IntPtr section, uint offset);
    [DllImport("gdi32.dll")] internal static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
    [DllImport("gdi32.dll")] internal static extern bool DeleteObject(IntPtr obj);
    [DllImport("gdi32.dll")] private static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sx, int sy, int rop);
}
