/*
 * Opens a connection to a device by first asking the relay for the host's details, then trying the
 * host's advertised addresses directly and, if none connects in time or forceRelay is set, joining
 * a relay tunnel over that same relay connection. DialAsync owns the relay FrameConnection. It
 * queues incoming frames into a channel and reads each reply through Next under its own deadline.
 * It closes the connection on every path that does not hand it back as Relayed. TryDirectAsync
 * races the candidates from DirectCandidates with staggered starts and returns at most one
 * connected TcpClient, disposing the others. Relay trouble becomes DialResult.Failed; if ct was
 * cancelled, the exception propagates instead.
 */
using System.Net.Sockets;
using System.Threading.Channels;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Core.Transport;

namespace RemoteConnect.Core.Viewer;

/// <summary>
/// Locates a device through the relay's presence service and opens the quickest
/// reachable route: the host's direct address when the two can reach each other,
/// otherwise the relay's tunnel. Either way the caller gets one
/// <see cref="FrameConnection"/> that behaves the same, which is what lets the
/// viewer prefer direct without branching through the whole app.
/// </summary>
public static class RelayDialer
{
    /// <summary>
    /// How long the direct path is given before the relay is accepted instead.
    /// Deliberately short: a direct address that will never answer - a stale
    /// private address, or one reached through another network's router - would
    /// otherwise make every relayed connection hang for this long first. It is
    /// the worst-case cost paid only on the fallback path; a direct route that
    /// actually works connects as fast as any TCP dial on the LAN.
    /// </summary>
    public static readonly TimeSpan DefaultDirectTimeout = TimeSpan.FromMilliseconds(1500);

    /// <summary>
    /// How long connecting to the relay may take. The dial runs on the app's
    /// critical path: a relay that is down or filtered must produce a failure,
    /// not an indefinite spinner.
    /// </summary>
    private static readonly TimeSpan RelayConnectTimeout = TimeSpan.FromSeconds(6);

    /// <summary>
    /// The deadline for each single reply frame from the relay; Next applies it afresh on every
    /// read, so it bounds one step rather than the whole dial.
    /// </summary>
    private static readonly TimeSpan RelayReplyTimeout = TimeSpan.FromSeconds(20);

    private const string Unreachable = "Could not reach relay server";

    /// <summary>
    /// The pause between starting candidate addresses. Happy Eyeballs' rule:
    /// a SYN that gets no answer costs the OS seconds, not a refusal, so the
    /// best address is given a head start rather than racing every address
    /// at once.
    /// </summary>
    internal static readonly TimeSpan Stagger = TimeSpan.FromMilliseconds(250);

    public static async Task<DialResult> DialAsync(string deviceId,
        RelayServer? server = null, TimeSpan? directTimeout = null, bool forceRelay = false,
        CancellationToken ct = default)
    {
        server ??= RelayServer.Default;
        FrameConnection relay;
        try
        {
            relay = await FrameConnection.ConnectAsync(server.Host, server.Port, RelayConnectTimeout, ct)
                .ConfigureAwait(false);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            // A failed connect while ct is still live reports the relay as unreachable; if ct was
            // cancelled the filter does not match and the cancellation propagates.
            return new DialResult.Failed(Unreachable);
        }

        // Frames from the relay are queued in order until RelayJoined arrives;
        // after that the relay connection stops handing them to this queue.
        var frames = Channel.CreateUnbounded<WireFrame>();
        // Clearing OnFrame inside the handler on RelayJoined stops later frames from reaching this
        // channel, leaving them for whoever takes the Relayed connection; the RelayJoined frame
        // itself is still queued so the join loop sees it.
        relay.OnFrame = frame =>
        {
            if (frame.Type == FrameType.RelayJoined) relay.OnFrame = null;
            frames.Writer.TryWrite(frame);
        };
        // Completing the writer on close makes a pending ReadAsync in Next throw
        // ChannelClosedException, which the outer catch turns into Failed.
        relay.Closed += _ => frames.Writer.TryComplete();
        relay.Start();

        async Task<WireFrame> Next()
        {
            // A fresh linked source per call gives each reply its own 20-second window while still
            // honouring ct; when that window runs out, the OperationCanceledException is mapped to
            // Failed because ct itself is not cancelled.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(RelayReplyTimeout);
            return await frames.Reader.ReadAsync(timeout.Token).ConfigureAwait(false);
        }

        try
        {
            relay.Send(ControlCoding.Frame(FrameType.RelayConnectRequest,
                new RelayConnectRequestMessage { TargetDeviceId = deviceId }));

            // The first reply must be RelayError, whose message is passed back, or RelayHostInfo;
            // any other type throws and ends as Failed(Unreachable).
            var first = await Next().ConfigureAwait(false);
            switch (first.Type)
            {
                case FrameType.RelayError:
                    relay.Close();
                    return new DialResult.Failed(ControlCoding.Decode<RelayErrorMessage>(first.Payload).Message);
                case not FrameType.RelayHostInfo:
                    throw new IOException($"unexpected relay reply {first.Type}");
            }
            var info = ControlCoding.Decode<RelayHostInfoMessage>(first.Payload);

            // Direct is tried only once the host info has arrived, because the addresses and port
            // come from it; forceRelay skips the attempt and goes straight to joining.
            if (!forceRelay && await TryDirectAsync(info, directTimeout ?? DefaultDirectTimeout, ct)
                .ConfigureAwait(false) is { } direct)
            {
                // The relay connection is not bridged to anything; close it
                // now that the direct route won.
                relay.Close();
                return new DialResult.Direct(new FrameConnection(direct), info.HostName);
            }

            // The join reuses the session token from the host info and declares this side as the
            // viewer.
            relay.Send(ControlCoding.Frame(FrameType.RelayJoin, new RelayJoinMessage
            {
                SessionToken = info.SessionToken,
                Role = "viewer",
            }));
            // Each pass waits up to the reply deadline for the next frame until RelayJoined or
            // RelayError arrives.
            while (true)
            {
                var reply = await Next().ConfigureAwait(false);
                if (reply.Type == FrameType.RelayJoined) break;
                if (reply.Type == FrameType.RelayError)
                {
                    relay.Close();
                    return new DialResult.Failed(ControlCoding.Decode<RelayErrorMessage>(reply.Payload).Message);
                }
                // Any other frame is meaningless while pairing; it is skipped.
            }
            // The relay connection itself is returned; OnFrame is already null here, so the caller
            // attaches its own handler.
            return new DialResult.Relayed(relay, info.HostName);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            relay.Close();
            return new DialResult.Failed(Unreachable);
        }
        catch
        {
            // Caller cancellation still closes the relay before the exception is rethrown.
            relay.Close();
            throw;
        }
    }

    // The unique, non-empty address list the host advertised: its private/LAN
    // addresses first, then its public address as a last resort.
    internal static List<string> DirectCandidates(RelayHostInfoMessage info)
    {
        // Example: LAN addresses ["a", "", "a"] and public address "b" give ["a", "b"]; Distinct
        // keeps first-appearance order, so LAN addresses stay ahead.
        var candidates = info.LanAddresses.Where(a => !string.IsNullOrEmpty(a)).Distinct().ToList();
        if (!string.IsNullOrEmpty(info.PublicAddress) && !candidates.Contains(info.PublicAddress))
            candidates.Add(info.PublicAddress);
        // A non-positive LanPort leaves nothing to dial, so the list comes back empty, public
        // address included.
        return info.LanPort <= 0 ? [] : candidates;
    }

    /// <summary>
    /// Connects to the host's advertised addresses with one shared deadline:
    /// each attempt gets <paramref name="timeout"/>, but all of them end at it.
    /// The first success wins; the losers are cancelled and their connections
    /// closed, so a stale address cannot delay the fallback to the relay.
    /// </summary>
    private static async Task<TcpClient?> TryDirectAsync(RelayHostInfoMessage info, TimeSpan timeout, CancellationToken ct)
    {
        var candidates = DirectCandidates(info);
        if (candidates.Count == 0) return null;

        // Completes once, with the first connected client or with null when all attempts end or
        // the wait gives up; RunContinuationsAsynchronously keeps the awaiting code off an
        // attempt's thread.
        var winner = new TaskCompletionSource<TcpClient?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling this stops attempts still in their stagger delay or mid-connect; being linked
        // to ct lets caller cancellation reach them too.
        using var losers = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var losersToken = losers.Token;
        // The attempts run unawaited; the WhenAll continuation sets null, which only takes effect
        // if nobody won, so failure of every address ends the wait before the bound.
        _ = Task.WhenAll(candidates.Select(async (address, index) =>
        {
            try
            {
                // Example with three candidates: starts at 0, 250 and 500 ms; a later attempt is
                // skipped entirely if an earlier one has already won.
                await Task.Delay(Stagger * index, losersToken).ConfigureAwait(false);
                if (winner.Task.IsCompleted) return;

                var client = new TcpClient { NoDelay = true };
                try
                {
                    using var attempt = CancellationTokenSource.CreateLinkedTokenSource(losersToken);
                    attempt.CancelAfter(timeout);
                    await client.ConnectAsync(address, info.LanPort, attempt.Token).ConfigureAwait(false);
                }
                catch
                {
                    client.Dispose();
                    return;
                }
                // A client that connects after another has won, or after null was set, is disposed
                // rather than kept.
                if (!winner.TrySetResult(client)) client.Dispose();
            }
            catch (OperationCanceledException) { }
        })).ContinueWith(
            _ => winner.TrySetResult(null),
            TaskScheduler.Default);

        // The last candidate starts `Stagger * (n - 1)` after the first; the
        // extra margin lets its attempt finish before giving up.
        var bound = timeout + Stagger * (candidates.Count - 1) + TimeSpan.FromMilliseconds(300);
        try
        {
            // Example: timeout 1500 ms and three candidates give a bound of 1500 + 500 + 300 =
            // 2300 ms; a timeout falls through, the finally sets null, and the method returns
            // null.
            await winner.Task.WaitAsync(bound, ct).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
        }
        catch (OperationCanceledException)
        {
            // Null is set first so no later connection can win, then a client that had already won
            // is disposed before the cancellation is rethrown.
            winner.TrySetResult(null);
            losers.Cancel();
            (await winner.Task.ConfigureAwait(false))?.Dispose();
            throw;
        }
        finally
        {
            // Runs on every exit: if nothing won yet null is locked in, and any attempts still
            // running are cancelled.
            winner.TrySetResult(null);
            losers.Cancel();
        }
        return await winner.Task.ConfigureAwait(false);
    }
}
