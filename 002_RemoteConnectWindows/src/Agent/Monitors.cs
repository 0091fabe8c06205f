/*
 * The displays this session shows, found through DXGI: each output attached to the desktop of
 * each adapter becomes a MonitorInfo, numbered in enumeration order. The one at the desktop's
 * origin is the primary display.
 */
using RemoteConnect.Core.Protocol;
using Vortice.DXGI;

namespace RemoteConnect.Windows.Agent;

internal sealed record MonitorInfo(uint Id, string Name, int Width, int Height, int Left, int Top,
    bool IsPrimary, int AdapterIndex, int OutputIndex)
{
    public DisplayInfo ToDisplayInfo() => new() { Id = Id, Name = Name, Width = Width, Height = Height, IsMain = IsPrimary };
}

internal static class Monitors
{
    public static List<MonitorInfo> Enumerate()
    {
        var monitors = new List<MonitorInfo>();
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory1>();
        for (uint adapterIndex = 0; factory.EnumAdapters1(adapterIndex, out var adapter).Success; adapterIndex++)
        {
            using (adapter)
            {
                for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out var output).Success; outputIndex++)
                {
                    using (output)
                    {
                        var description = output.Description;
                        if (!description.AttachedToDesktop) continue;
                        var bounds = description.DesktopCoordinates;
                        monitors.Add(new MonitorInfo((uint)monitors.Count + 1, description.DeviceName.TrimStart('\\', '.'),
                            bounds.Right - bounds.Left, bounds.Bottom - bounds.Top, bounds.Left, bounds.Top,
                            bounds.Left == 0 && bounds.Top == 0, (int)adapterIndex, (int)outputIndex));
                    }
                }
            }
        }
        return monitors;
    }
}
