using System.Net;
using System.Runtime.InteropServices;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Windows.Infrastructure;

namespace RemoteConnect.Windows.Service;

/// <summary>
/// Announces the host on the local network as _remoteconnect._tcp, so a viewer elsewhere can
/// still offer it.
///
/// The announcement carries the host's "deviceID" and platform, so a viewer can tell which
/// machine the service it resolves belongs to.
///
/// Done through dnsapi. Completion is observed by the system calling a callback we registered.
/// </summary>
internal sealed class LanAdvertiser : IDisposable
{
    private string _name;
    private readonly string _deviceId;
    private readonly int _port;
    private readonly object _gate = new();
    private IntPtr _request;
    private IntPtr _instance;
    private IntPtr _address;
    private string? _advertisedAddress;

    public LanAdvertiser(string name, string deviceId, int port)
    {
        _name = name;
        _deviceId = deviceId;
        _port = port;
    }

    private const uint DnsRequestPending = 9506;

    /// <summary>Converges what is advertised on what the host is using now.</summary>
    public void Refresh(IReadOnlyList<string> addresses)
    {
        var preferred = Preferred(addresses);
        lock (_gate)
        {
            if (preferred == _advertisedAddress) return;
            Withdraw();
            if (preferred == null) return;
            try
            {
                Register(preferred);
                _advertisedAddress = preferred;
                Log.Info($"announcing on the local network at {preferred}:{_port}");
            }
            catch (Exception e)
            {
                // A machine that cannot be found this way is still one that can be connected to
                // directly, so a failure here costs the feature without failing the host itself.
                Log.Info("local network announcement unavailable: " + e.Message);
                Withdraw();
                _advertisedAddress = preferred;
            }
        }
    }

    /// <summary>The announced name is what the host is called, so renaming it renames the announcement.</summary>
    public void Rename(string name, IReadOnlyList<string> addresses)
    {
        lock (_gate)
        {
            _name = name;
            Withdraw();
        }
        Refresh(addresses);
    }

    /// <summary>
    /// The machine's own address, preferring the 192.168 range, then any other private IPv4 range.
    /// </summary>
    private static string? Preferred(IReadOnlyList<string> addresses)
    {
        bool IsPrivate(string text)
        {
            if (!IPAddress.TryParse(text, out var a) ||
                a.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) return false;
            var b = a.GetAddressBytes();
            return b[0] == 192 && b[1] == 168
                || b[0] == 10
                || (b[0] == 172 && b[1] >= 16 && b[1] <= 31);
        }
        return addresses.FirstOrDefault(a => a.StartsWith("192.168.", StringComparison.Ordinal))
            ?? addresses.FirstOrDefault(IsPrivate);
    }

    private void Register(string address)
    {
        string host = Dns.GetHostName() + ".local";
        string name = Escape(_name) + "." + ProtocolInfo.BonjourType + ".local";

        // dnsapi points at the addresses rather than carrying them, so they have to outlive the
        // call — and the whole of the registration, until the callback or a withdrawal.
        _address = Marshal.AllocHGlobal(4);
        Marshal.WriteInt32(_address, BitConverter.ToInt32(IPAddress.Parse(address).GetAddressBytes()));

        _instance = DnsServiceConstructInstance(name, host, _address, IntPtr.Zero, (ushort)_port,
            0, 0, 2,
            new[] { "deviceID", "platform" }, new[] { _deviceId, ProtocolInfo.Platform });
        if (_instance == IntPtr.Zero) throw new InvalidOperationException("could not describe the service");

        _request = Marshal.AllocHGlobal(Marshal.SizeOf<RegisterRequest>());
        Marshal.StructureToPtr(new RegisterRequest
        {
            Version = 1,
            ServiceInstance = _instance,
            CompletionCallback = Marshal.GetFunctionPointerForDelegate(Completed),
        }, _request, false);

        uint result = DnsServiceRegister(_request, IntPtr.Zero);
        if (result != DnsRequestPending) throw new InvalidOperationException($"DnsServiceRegister returned {result}");
    }

    private void Withdraw()
    {
        if (_request != IntPtr.Zero)
        {
            try { DnsServiceDeRegister(_request, IntPtr.Zero); } catch (Exception) { }
        }
        Marshal.FreeHGlobal(_request);
        Marshal.FreeHGlobal(_address);
        _request = _instance = _address = IntPtr.Zero;
        _advertisedAddress = null;
    }

    private static string Escape(string name) => name.Replace("\\", "\\\\").Replace(".", "\\.");

    // Called by the system once the announcement settles.
    private static readonly RegisterComplete Completed = OnCompleted;

    private static void OnCompleted(uint status, IntPtr context, IntPtr instance)
    {
        try
        {
            if (status != 0) Log.Info($"local network announcement finished with status {status}");
            if (instance != IntPtr.Zero) DnsServiceFreeInstance(instance);
        }
        catch (Exception) { }
    }

    // --- dnsapi ---

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void RegisterComplete(uint status, IntPtr context, IntPtr instance);

    [StructLayout(LayoutKind.Sequential)]
    private struct RegisterRequest
    {
        public uint Version;
        public uint InterfaceIndex;
        public IntPtr ServiceInstance;
        public IntPtr CompletionCallback;
        public IntPtr QueryContext;
        public IntPtr Credentials;
        public int UnicastEnabled;
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceConstructInstance", CharSet = CharSet.Unicode)]
    private static extern IntPtr DnsServiceConstructInstance(string serviceName, string hostName,
        IntPtr ip4, IntPtr ip6, ushort port, ushort priority, ushort weight,
        uint propertyCount, string[] keys, string[] values);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceRegister")]
    private static extern uint DnsServiceRegister(IntPtr request, IntPtr cancel);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceDeRegister")]
    private static extern uint DnsServiceDeRegister(IntPtr request, IntPtr cancel);

    [DllImport("dnsapi.dll", EntryPoint = "DnsServiceFreeInstance")]
    private static extern void DnsServiceFreeInstance(IntPtr instance);

    public void Dispose()
    {
        lock (_gate) Withdraw();
    }
}
