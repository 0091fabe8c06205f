/*
 * Asks the relay to wake a device and can then wait for it to come online. RequestAsync opens its
 * own relay connection, sends one wake request and returns the decoded result. It returns null on
 * a failed connect, an early close, an undecodable reply or no reply in time. WakeAndWaitAsync
 * calls it once, then polls RelayPresence every three seconds until the device is listed or the
 * wait has elapsed, repeating the wake request about every fifteen seconds.
 */
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;

namespace RemoteConnect.Core.Viewer;

public static class RelayWake
{
    public static async Task<RelayWakeResultMessage?> RequestAsync(string deviceId,
        RelayServer? server = null, CancellationToken ct = default)
    {
        server ??= RelayServer.Default;
        // The same 5 s bounds the connect and then, separately, the reply, so one call can take
        // about 10 s.
        var budget = TimeSpan.FromSeconds(5);
        FrameConnection connection;
        try
        {
            connection = await FrameConnection.ConnectAsync(server.Host, server.Port, budget, ct)
                .ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return null;
        }
        var answer = new TaskCompletionSource<RelayWakeResultMessage?>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        connection.OnFrame = frame =>
        {
            // Other frame types are ignored; an undecodable wake result becomes null.
            if (frame.Type != FrameType.RelayWakeResult) return;
            try { answer.TrySetResult(ControlCoding.Decode<RelayWakeResultMessage>(frame.Payload)); }
            catch (Exception) { answer.TrySetResult(null); }
        };
        connection.Closed += _ => answer.TrySetResult(null);
        connection.Start();
        connection.Send(ControlCoding.Frame(FrameType.RelayWakeRequest,
            new RelayWakeRequestMessage { DeviceId = deviceId }));
        try
        {
            return await answer.Task.WaitAsync(budget, ct).ConfigureAwait(false);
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
    /// Requests a wake, then polls the relay's presence until the device is
    /// online or <paramref name="wait"/> has passed, asking again every so often.
    /// </summary>
    public static async Task<bool> WakeAndWaitAsync(string deviceId, TimeSpan wait,
        Action<RelayWakeResultMessage?>? onRequested = null,
        RelayServer? server = null, CancellationToken ct = default)
    {
        var request = await RequestAsync(deviceId, server, ct).ConfigureAwait(false);
        // The callback sees the first reply, null included, before any polling starts.
        onRequested?.Invoke(request);
        // Status "online" needs no waiting; no reply, or any status other than "sent", returns
        // false at once.
        if (request?.Status == "online") return true;
        if (request?.Status != "sent") return false;

        var started = DateTime.UtcNow;
        var resent = started;
        // The elapsed check runs before each delay and query, so the last presence query can
        // finish somewhat after wait has passed.
        while (DateTime.UtcNow - started < wait)
        {
            // Cancelling ct throws here instead of returning false.
            await Task.Delay(TimeSpan.FromSeconds(3), ct).ConfigureAwait(false);
            var liveness = await RelayPresence.QueryAsync([deviceId], server, ct: ct).ConfigureAwait(false);
            // A null from QueryAsync (unknown liveness) is treated as not yet online, and polling
            // continues.
            if (liveness?.Contains(deviceId) == true) return true;
            // Every so often, just ask again.
            if (DateTime.UtcNow - resent > TimeSpan.FromSeconds(15))
            {
                resent = DateTime.UtcNow;
                // The resend's result is ignored; only presence decides success.
                await RequestAsync(deviceId, server, ct).ConfigureAwait(false);
            }
        }
        return false;
    }
}
