/*
 * Discovers nearby hosts by asking the Windows DNS service API to browse for
 * "_remoteconnect._tcp.local" over mDNS, then resolves each announced instance into a
 * NearbyComputer. Browse answers arrive in OnBrowsed, which starts a resolve for new PTR records
 * and removes entries whose TTL is 0. Each resolve answer arrives in OnResolved, which hands the
 * instance data to Record. Record keeps only instances with a 9-digit device ID, an IPv4 address
 * and a port, and raises Changed. Native callbacks find their managed object through GCHandles
 * passed as the request context.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.InteropServices;
using RemoteConnect.Core.Protocol;
using ViewerLog = RemoteConnect.Windows.Infrastructure.Log;

namespace RemoteConnect.Windows.Viewer;

// mDNS browse via the OS responder (dnsapi.dll) - an asynchronous question, answers
// arrive for the lifetime of the call.
internal sealed class NearbyBrowser : IDisposable {
    /// <summary>
    /// Discovered computers keyed by full instance name; callbacks may write it on native threads,
    /// hence the concurrent dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<string, NearbyComputer> _found = new();
    /// <summary>
    /// Instance names with a resolve in flight; only the key is used, so the byte value is ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _resolving = new();
    private nint _browseRequest;
    private nint _cancel;
    private GCHandle _self;

    // Raised on the thread that delivers the DNS callback.
    public event Action<IReadOnlyList<NearbyComputer>>? Changed;
    /// <summary>
    /// A fresh sorted copy on each read, so callers never see the dictionary change under them.
    /// </summary>
    public IReadOnlyList<NearbyComputer> Computers
        => _found.Values.OrderBy(c => c.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();

    public void Start() {
        // A non-zero request pointer marks a browse already started, so repeated calls do nothing.
        if (_browseRequest != IntPtr.Zero) return;
        // DnsServiceBrowse requires Windows 10 1903 (build 18362); on older systems the
        // entry point doesn't exist and the runtime would fault instead of failing quietly.
        if (!OperatingSystem.IsWindowsVersionAtLeast(10, 0, 18362)) {
            ViewerLog.Info($"nearby browse skipped on Windows build {Environment.OSVersion.Version.Build}");
            return;
        }
        try {
            // Pins this object behind a handle so the static callback can recover it from the
            // context pointer.
            _self = GCHandle.Alloc(this);
            _browseRequest = Marshal.AllocHGlobal(Marshal.SizeOf<BrowseRequest>());
            Marshal.StructureToPtr(new BrowseRequest {
                Version = 1,
                QueryName = Marshal.StringToHGlobalUni(ProtocolInfo.BonjourType + ".local"),
                Callback = Marshal.GetFunctionPointerForDelegate(Browsed),
                Context = GCHandle.ToIntPtr(_self),
            }, _browseRequest, false);
            // Buffer the API fills at browse time and DnsServiceBrowseCancel takes later in
            // Dispose.
            _cancel = Marshal.AllocHGlobal(IntPtr.Size * 2);
            var status = DnsServiceBrowse(_browseRequest, _cancel);
            // Only a pending status means answers will keep arriving; any other value is logged
            // and the browse simply yields nothing.
            if (status != DnsRequestPending)
                ViewerLog.Info($"nearby browse unavailable: {status}");
        } catch (Exception e) {
            ViewerLog.Info($"nearby browse unavailable: {e.Message}");
        }
    }

    /// <summary>
    /// Held in a static field so the delegate behind the native function pointer is never collected
    /// while dnsapi can still call it.
    /// </summary>
    private static readonly BrowseCallback Browsed = OnBrowsed;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void BrowseCallback(uint status, nint context, nint records);

    private static void OnBrowsed(uint status, nint context, nint records) {
        try {
            if (GCHandle.FromIntPtr(context).Target is not NearbyBrowser self) return;
            // The records form a linked list through each header's Next pointer, ending at zero.
            for (var record = records; record != IntPtr.Zero;) {
                var header = Marshal.PtrToStructure<DnsRecordHeader>(record);
                // Type 12 is the standard DNS PTR record, which names a service instance.
                if (header.Type == DnsTypePtr) {
                    // The PTR union's first member is the pointed-to domain-name string.
                    var dataOffset = Marshal.OffsetOf<DnsRecordHeader>(nameof(DnsRecordHeader.Data)).ToInt32();
                    var target = Marshal.PtrToStringUni(Marshal.ReadIntPtr(record, dataOffset));
                    if (target is not null) {
                        // A TTL of 0 is an mDNS goodbye, so the instance is dropped; any other TTL
                        // starts or repeats a resolve.
                        if (header.Ttl == 0) self.Remove(target);
                        else self.Resolve(target);
                    }
                }
                record = header.Next;
            }
        } catch (Exception) {
        } finally {
            // The record list belongs to this callback and is freed even when parsing throws.
            if (records != IntPtr.Zero) DnsRecordListFree(records, 1);
        }
    }

    private void Resolve(string instance) {
        // TryAdd both tests and marks, so two answers for the same instance start only one
        // resolve.
        if (!_resolving.TryAdd(instance, 0)) return;           // resolution already pending
        var request = Marshal.AllocHGlobal(Marshal.SizeOf<ResolveRequest>());
        var name = Marshal.StringToHGlobalUni(instance);
        var cancel = Marshal.AllocHGlobal(IntPtr.Size * 2);
        // The context carries the browser and instance name back to OnResolved, which frees this
        // handle and the unmanaged request, name and cancel buffer.
        var context = GCHandle.ToIntPtr(GCHandle.Alloc(new ResolveContext(this, instance, request, name, cancel)));
        Marshal.StructureToPtr(new ResolveRequest {
            Version = 1,
            QueryName = name,
            Callback = Marshal.GetFunctionPointerForDelegate(Resolved),
            Context = context,
        }, request, false);
        // On any status but pending no callback will come, so the mark, handle and unmanaged
        // strings are released here.
        if (DnsServiceResolve(request, cancel) != DnsRequestPending) {
            _resolving.TryRemove(instance, out _);
            GCHandle.FromIntPtr(context).Free();
            Marshal.FreeHGlobal(name);
            Marshal.FreeHGlobal(request);
            Marshal.FreeHGlobal(cancel);
        }
    }

    private static readonly ResolveCallback Resolved = OnResolved;

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    private delegate void ResolveCallback(uint status, nint context, nint instance);

    private static void OnResolved(uint status, nint context, nint instance) {
        try {
            var handle = GCHandle.FromIntPtr(context);
            // The handle is freed once its target is read; a second callback with the same context
            // would find nothing to read.
            if (handle.Target is not ResolveContext { Browser: var self, Instance: var name } resolve) return;
            handle.Free();
            Marshal.FreeHGlobal(resolve.Name);
            Marshal.FreeHGlobal(resolve.Request);
            Marshal.FreeHGlobal(resolve.Cancel);
            self._resolving.TryRemove(name, out _);
            // Only a zero status with instance data yields an entry; failures just clear the
            // pending mark so a later announcement can retry.
            if (status == 0 && instance != IntPtr.Zero)
                self.Record(name, Marshal.PtrToStructure<ServiceInstance>(instance));
        } catch (Exception) {
        } finally {
            if (instance != IntPtr.Zero) DnsServiceFreeInstance(instance);
        }
    }

    private sealed record ResolveContext(NearbyBrowser Browser, string Instance, nint Request, nint Name, nint Cancel);

    private void Record(string instance, ServiceInstance info) {
        // TXT keys match case-insensitively and a repeated key keeps its last value; a null value
        // becomes an empty string.
        var keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < info.PropertyCount; i++) {
            var key = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info.Keys, i * IntPtr.Size));
            var value = Marshal.PtrToStringUni(Marshal.ReadIntPtr(info.Values, i * IntPtr.Size));
            if (key is not null) keys[key] = value ?? "";
        }
        if (!keys.TryGetValue("deviceID", out var id)) return;
        // Only the digits - strip the "id=" TXT prefix if an mDNS library left it in place.
        id = new string(id.Where(char.IsAsciiDigit).ToArray());
        // Entries missing an IPv4 address or port, or without exactly 9 digits, are ignored rather
        // than stored half-filled.
        if (id.Length != 9 || info.Ip4 == IntPtr.Zero || info.Port == 0) return;
        // The first transmitted octet is the least significant one.
        var address = new IPAddress(BitConverter.GetBytes(Marshal.ReadInt32(info.Ip4))).ToString();
        _found[instance] = new NearbyComputer(
            id, DisplayName(instance), keys.GetValueOrDefault("platform") ?? "macOS", address, info.Port);
        Changed?.Invoke(Computers);
    }

    private void Remove(string instance) {
        if (_found.TryRemove(instance, out _)) Changed?.Invoke(Computers);
    }

    // "Office iMac" inside "Office\032iMac._remoteconnect._tcp.local".
    private static string DisplayName(string instance) {
        // Only this exact service suffix is trimmed; other names are decoded whole.
        var domain = "." + ProtocolInfo.BonjourType + ".local";
        var name = instance.EndsWith(domain, StringComparison.OrdinalIgnoreCase)
            ? instance[..^domain.Length] : instance;
        var text = new System.Text.StringBuilder();
        for (var i = 0; i < name.Length; i++) {
            // A backslash followed by three decimal digits is a DNS escape: "\032" parses to 32
            // and appends a space, then i skips the digits.
            if (name[i] == '\\' && i + 3 < name.Length && char.IsAsciiDigit(name[i + 1])
                && int.TryParse(name.AsSpan(i + 1, 3), out var code)) {
                text.Append((char)code);
                i += 3;
            } else if (name[i] == '\\' && i + 1 < name.Length) {
                text.Append(name[++i]);
            } else {
                text.Append(name[i]);
            }
        }
        return text.ToString();
    }

    public void Dispose() {
        // Only a started browse is cancelled; a native failure is swallowed since disposal must
        // not throw.
        try { if (_browseRequest != IntPtr.Zero) DnsServiceBrowseCancel(_cancel); }
        catch (Exception) { }
        // The request, its query name and the cancel buffer go with the browse.
        if (_browseRequest != IntPtr.Zero) Marshal.FreeHGlobal(Marshal.PtrToStructure<BrowseRequest>(_browseRequest).QueryName);
        Marshal.FreeHGlobal(_browseRequest);
        Marshal.FreeHGlobal(_cancel);
        _browseRequest = _cancel = IntPtr.Zero;
        // _self is left rooted: queries still in flight call back into this object.
    }

    #region Interop (dnsapi.dll)
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct BrowseRequest { public uint Version, InterfaceIndex; public nint QueryName, Callback, Context; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ResolveRequest { public uint Version, InterfaceIndex; public nint QueryName, Callback, Context; }

    private const uint DnsRequestPending = 9506;
    private const ushort DnsTypePtr = 12;

    [DllImport("dnsapi.dll")] private static extern uint DnsServiceBrowse(nint request, nint cancel);
    [DllImport("dnsapi.dll")] private static extern uint DnsServiceBrowseCancel(nint cancel);
    [DllImport("dnsapi.dll")] private static extern uint DnsServiceResolve(nint request, nint cancel);
    [DllImport("dnsapi.dll")] private static extern void DnsServiceFreeInstance(nint instance);
    [DllImport("dnsapi.dll")] private static extern void DnsRecordListFree(nint records, int freeType);

    /// <summary>
    /// Mirrors the leading fields of the native DNS record so Type, Ttl, Next and the Data offset
    /// can be read in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DnsRecordHeader {
        public nint Next, Name;
        public ushort Type, DataLength;
        public uint Flags, Ttl, Reserved;
        public nint Data;  // union: for PTR, the target's domain-name string
    }

    /// <summary>
    /// Field order must match the native service instance layout, since it is read with
    /// PtrToStructure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ServiceInstance {
        public nint InstanceName, HostName, Ip4, Ip6;
        public ushort Port, Priority, Weight;
        public uint PropertyCount;
        public nint Keys, Values;
        public uint InterfaceIndex;
    }
    #endregion
}
