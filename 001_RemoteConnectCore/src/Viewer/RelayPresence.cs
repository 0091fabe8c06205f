/*
 * Sends one presence query over a short-lived relay connection and waits for the matching reply,
 * mapping every failure to null. The connect may use 80 percent of the budget and the wait for the
 * answer gets whatever remains, so the whole call stays close to the timeout. The OnFrame and
 * Closed handlers race to complete one TaskCompletionSource, and the connection is closed once a
 * result is taken or the wait ends.
 */
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;

namespace RemoteConnect.Core.Viewer;

/// <summary>
/// Asks the relay "of these devices, which have a host connected right
/// now?" - one short connection, one reply frame. It is what turns the static
/// device list into "works from anywhere right now" at a glance, without the
/// per-device LAN round-trip and without dialing anything.
/// </summary>
public static class RelayPresence
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// The deviceIds among <paramref name="deviceIds"/> that are currently
    /// online, or null when the relay could not be reached or did not answer in
    /// time - an unknown liveness, which callers show as unknown, not as
    /// "offline".
    /// </summary>
    public static async Task<IReadOnlySet<string>?> QueryAsync(IEnumerable<string> deviceIds,
        RelayServer? server = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        server ??= RelayServer.Default;
        var budget = timeout ?? DefaultTimeout;
        var started = Environment.TickCount64;

        FrameConnection connection;
        try
        {
            // Example: with the 5 s default the connect may take up to 4 s, leaving at least about
            // 1 s for the reply.
            connection = await FrameConnection.ConnectAsync(
                server.Host, server.Port, budget * 0.8, ct).ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }

        var answer = new TaskCompletionSource<IReadOnlySet<string>?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        connection.OnFrame = frame =>
        {
            // Frames of any other type are ignored and the wait continues.
            if (frame.Type != FrameType.RelayPresence) return;
            try
            {
                answer.TrySetResult(ControlCoding.Decode<RelayPresenceMessage>(frame.Payload).Online.ToHashSet());
            }
            catch (Exception)
            {
                // A reply that cannot be decoded counts as unknown liveness, not as an empty set.
                answer.TrySetResult(null);
            }
        };
        // A close before the answer yields null; after an answer it has no effect, since only the
        // first TrySetResult succeeds.
        connection.Closed += _ => answer.TrySetResult(null);
        connection.Start();

        connection.Send(Query(deviceIds));

        try
        {
            var remaining = budget - TimeSpan.FromMilliseconds(Environment.TickCount64 - started);
            // If connecting used up the whole budget, the wait is clamped to zero and times out
            // into null unless the answer has already arrived.
            return await answer.Task.WaitAsync(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero, ct)
                .ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            connection.Close();
        }
    }

    /// <summary>
    /// The ids are copied into the message when the frame is built, so the enumerable is read
    /// exactly once.
    /// </summary>
    internal static WireFrame Query(IEnumerable<string> deviceIds) =>
        ControlCoding.Frame(FrameType.RelayPresenceQuery, new RelayPresenceQueryMessage { DeviceIds = [.. deviceIds] });
}
