/*
 * Connects to the service's named pipe, gives it ten seconds to accept, and wires an input
 * injector and a streaming pipeline whose callbacks send video configs, packets, status and copied
 * text back over the pipe. Start and Stop of the pipeline are queued onto one dedicated control
 * thread, which runs them one at a time in arrival order. Other message types are handled directly
 * in the pipe's Message handler. After starting the pipe it announces itself with its process id
 * and the display list, then blocks until the pipe closes and returns 0; an exception during setup
 * returns 1.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using RemoteConnect.Core.Protocol;
using RemoteConnect.Windows.Infrastructure;
using RemoteConnect.Windows.Interop;
using RemoteConnect.Windows.Ipc;

namespace RemoteConnect.Windows.Agent;

/// <summary>Runs inside the interactive user session, connects to the service over a pipe,
/// and does the actual screen capture + input injection.</summary>
internal static class AgentMain
{
    public static int Run(string pipeName)
    {
        Log.Initialize("agent");
        try
        {
            using var rawPipe = new System.IO.Pipes.NamedPipeClientStream(
                ".", pipeName, System.IO.Pipes.PipeDirection.InOut,
                System.IO.Pipes.PipeOptions.Asynchronous);
            // Throws TimeoutException if no server accepts within 10 s; the outer catch logs it
            // and the agent exits with 1.
            rawPipe.Connect(10_000);

            using var pipe = new MessagePipe(rawPipe);
            using var injector = new InputInjector();
            injector.CopiedText += text => pipe.Send(MessageTypes.CopiedText, Encoding.UTF8.GetBytes(text));
            // The last callback points the injector at whichever monitor the pipeline selects, so
            // input follows the captured screen.
            using var pipeline = new StreamPipeline(
                config => pipe.SendJson(MessageTypes.VideoConfig, config),
                packet => pipe.Send(MessageTypes.VideoPacket, packet.Encode()),
                status => pipe.SendJson(MessageTypes.Status, status),
                monitor => injector.Monitor = monitor);

            // Capture and encoder calls run on this control thread (see StreamPipeline),
            // it also re-targets it to whichever desktop receives input (lock screen, UAC).
            using var control = new BlockingCollection<Action>();
            // A single consumer runs queued actions strictly in order; a throwing action is logged
            // and the loop moves on to the next. The loop ends once CompleteAdding is called and
            // the queue is empty.
            var controlThread = new Thread(() =>
            {
                foreach (var action in control.GetConsumingEnumerable())
                {
                    try { action(); }
                    catch (Exception ex) { Log.Error("capture control failed", ex); }
                }
            })
            { IsBackground = true, Name = "capture control" };
            controlThread.Start();

            pipe.Message += (type, payload) =>
            {
                // Failures while decoding or handling one message are logged with its type and not
                // rethrown from the handler.
                try
                {
                    switch (type)
                    {
                        case MessageTypes.Start:
                            // The payload is parsed here, before queueing, so a malformed Start
                            // fails at once and nothing reaches the control thread.
                            var start = MessagePipe.ReadJson<AgentStart>(payload);
                            control.Add(() => pipeline.Start(start));
                            break;
                        case MessageTypes.Stop:
                            // Stop queues behind any pending Start, so the two run in the order
                            // received, while ReleaseAll runs immediately on this thread.
                            control.Add(pipeline.Stop);
                            injector.ReleaseAll();
                            break;
                        // These cases bypass the control thread and run on whatever thread raises
                        // Message.
                        case MessageTypes.RequestKeyframe: pipeline.RequestKeyframe(); break;
                        case MessageTypes.VideoAck: pipeline.VideoAcked(Core.Transport.VideoAck.Decode(payload)); break;
                        case MessageTypes.InputEvent: injector.Apply(InputEventCodec.Decode(payload)); break;
                        case MessageTypes.ClipboardText: injector.SetClipboard(Encoding.UTF8.GetString(payload)); break;
                        case MessageTypes.ClipboardFilesRequest:
                            injector.ReadCopiedFiles(paths => pipe.SendJson(MessageTypes.ClipboardFiles, paths));
                            break;
                        case MessageTypes.Lock:
                            if (Native.LockWorkStation()) Log.Info("locking the workstation");
                            else Log.Warn($"LockWorkStation failed: {Marshal.GetLastWin32Error()}");
                            break;
                    }
                }
                catch (Exception ex) { Log.Error($"agent message {type} failed", ex); }
            };

            var closed = new ManualResetEventSlim();
            // Both handlers are attached before pipe.Start, so a message or close arriving right
            // after start already finds them.
            pipe.Closed += closed.Set;

            pipe.Start();
            pipe.SendJson(MessageTypes.Hello, Environment.ProcessId);
            pipe.SendJson(MessageTypes.Displays, Monitors.Enumerate().Select(m => m.ToDisplayInfo()).ToList());
            Log.Info("agent connected to service");

            closed.Wait();
            // Called only after the pipe closes, so the control thread finishes the actions
            // already queued and leaves its loop. It is joined before the queue, pipeline and
            // pipe are disposed, so no action runs against them after disposal.
            control.CompleteAdding();
            controlThread.Join();
            Log.Info("service pipe closed; agent exiting");
            return 0;
        }
        catch (Exception ex)
        {
            Log.Error("agent failed", ex);
            return 1;
        }
    }
}
