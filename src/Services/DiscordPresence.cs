/*
 * Shows the launcher's current status in a locally running Discord client by writing framed JSON
 * to its IPC named pipe. Callers enable it through Configure, then report browsing and game
 * launches. Each report stores CurrentActivity and, when enabled, starts a send without awaiting
 * it. A one-slot semaphore serializes every connect, send and clear. The pipe connects on first
 * send and is dropped on any failure, so the next send reconnects. ObserveGame takes DayZ process
 * states to decide when a game session ends and browsing status returns.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace Blackout.Launcher.Services;

/// <summary>
/// Minimal local Discord RPC client. It shows the launcher's activity in Discord
/// without a bundled SDK, account login, or sensitive account data.
/// </summary>
internal sealed class DiscordPresence : IDisposable
{
    /// <summary>
    /// A null StartUnix leaves the timestamps block out of the frame, so no elapsed timer is shown.
    /// </summary>
    internal sealed record Activity(string Details, string State, long? StartUnix);

    /// <summary>
    /// Opcodes go in the first four header bytes: handshake once per connection, frame for
    /// commands, close before the pipe is disposed.
    /// </summary>
    private const uint OpHandshake = 0;
    private const uint OpFrame = 1;
    private const uint OpClose = 2;

    /// <summary>
    /// Held for every use of _pipe by the async senders and by Dispose, so frames from concurrent
    /// updates never interleave.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private NamedPipeClientStream? _pipe;
    private string _appId = "";
    private bool _enabled;
    private bool _disposed;

    /// <summary>
    /// Game-tracking state; the last browser count is kept so browsing status can be restored when
    /// a game ends.
    /// </summary>
    private int _browserServerCount;
    private bool _trackingGame;
    private bool _observedGameClient;
    private long _launchTimestamp;
    internal Activity? CurrentActivity { get; private set; }

    private static readonly TimeSpan LaunchGracePeriod = TimeSpan.FromSeconds(15);

    public void Configure(bool enabled, string appId)
    {
        // Keeps only ASCII digits, at most 24, and treats null as empty; for example " 1234-5678"
        // becomes "12345678".
        string cleanAppId = new((appId ?? "").Where(char.IsAsciiDigit).Take(24).ToArray());
        // Ids shorter than 17 digits disable presence even when enabled is true.
        bool shouldConnect = enabled && cleanAppId.Length >= 17;
        // Repeated calls with the same effective settings do nothing.
        bool restart = _enabled != shouldConnect || !string.Equals(_appId, cleanAppId, StringComparison.Ordinal);

        _enabled = shouldConnect;
        _appId = cleanAppId;

        if (!shouldConnect)
        {
            if (restart)
                _ = ClearAsync();
            return;
        }

        if (restart)
            _ = ReconnectAndPushAsync();
    }

    public void UpdateBrowsing(int serverCount)
    {
        // Recorded even during a game so the count is current when browsing status is restored.
        _browserServerCount = serverCount;
        if (_trackingGame)
            return;

        // N0 adds group separators, so 1234 gives "1,234 servers online" under an English culture;
        // zero or a negative count shows the generic text.
        string details = serverCount > 0 ? $"{serverCount:N0} servers online" : "Browsing DayZ servers";
        Push("In Server Browser", details, startUnix: null);
    }

    public void TrackGameLaunch(ServerInfo server)
    {
        _trackingGame = true;
        _observedGameClient = false;
        // Monotonic timestamp used by ObserveGame's grace period.
        _launchTimestamp = Stopwatch.GetTimestamp();
        string details = "Playing on " + DayzQuery.Clean(server.Name);
        // Server names are capped at 120 characters so a long name cannot crowd out the rest of
        // the status; the cut never splits a surrogate pair.
        details = DayzQuery.Truncate(details, 120);

        string state = server.MapLabel + " · " + server.PerspectiveLabel;
        // The start time lets Discord show elapsed play time.
        Push(details, state, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
    }

    /// <summary>
    /// Returns true while the launched game still counts as running, and false when nothing is
    /// tracked or the session has just ended.
    /// </summary>
    public bool ObserveGame(DayzProcessState state)
    {
        if (!_trackingGame)
            return false;

        if (state == DayzProcessState.Running)
        {
            _observedGameClient = true;
            return true;
        }

        // Before the client is first seen Running, Launching or any state within 15 seconds of
        // launch keeps tracking. Once Running has been seen, any other state ends the session.
        if (!_observedGameClient &&
            (state == DayzProcessState.Launching || Stopwatch.GetElapsedTime(_launchTimestamp) < LaunchGracePeriod))
        {
            return true;
        }

        _trackingGame = false;
        UpdateBrowsing(_browserServerCount);
        return false;
    }

    private void Push(string details, string state, long? startUnix)
    {
        // Stored even while disabled, so a later Configure that enables presence sends the latest
        // status.
        CurrentActivity = new Activity(details, state, startUnix);
        if (!_enabled || _disposed)
            return;

        // Each send reads CurrentActivity when it holds the gate, so it carries the newest
        // activity.
        _ = SendCurrentAsync();
    }

    private async Task ReconnectAndPushAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ClosePipe();
            await SendLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task SendCurrentAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await SendLockedAsync().ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task ClearAsync()
    {
        await _gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // SET_ACTIVITY without an activity object asks Discord to clear the status.
            if (_pipe?.IsConnected == true)
            {
                string json = JsonSerializer.Serialize(new
                {
                    cmd = "SET_ACTIVITY",
                    args = new { pid = Environment.ProcessId },
                    nonce = Guid.NewGuid().ToString("N")
                });
                byte[] frame = EncodeFrame(OpFrame, json);
                await _pipe.WriteAsync(frame).ConfigureAwait(false);
                await _pipe.FlushAsync().ConfigureAwait(false);
            }
        }
        catch
        {
            // Presence is ephemeral; Discord may already have closed the pipe.
        }
        finally
        {
            // Runs even when the clear write fails, so the pipe is always closed and the gate
            // released.
            ClosePipe();
            _gate.Release();
        }
    }

    private async Task SendLockedAsync()
    {
        if (_disposed || !_enabled || CurrentActivity is not { } activity)
            return;

        try
        {
            // Connects lazily; if no Discord pipe answers, the update is silently dropped.
            if (_pipe?.IsConnected != true)
            {
                if (!await TryConnectAsync().ConfigureAwait(false))
                    return;
            }

            string payload = BuildActivityFrame(activity.Details, activity.State,
                activity.StartUnix, Environment.ProcessId, Guid.NewGuid().ToString("N"));
            byte[] frame = EncodeFrame(OpFrame, payload);
            // TryConnectAsync returning true guarantees _pipe is set.
            await _pipe!.WriteAsync(frame).ConfigureAwait(false);
            await _pipe.FlushAsync().ConfigureAwait(false);
        }
        catch
        {
            // Presence is best-effort, never a launch dependency.
            ClosePipe();
        }
    }

    private async Task<bool> TryConnectAsync()
    {
        ClosePipe();
        // Tries discord-ipc-0 through discord-ipc-9 in order and keeps the first that connects and
        // answers the handshake.
        for (int i = 0; i < 10; i++)
        {
            NamedPipeClientStream? candidate = null;
            try
            {
                candidate = new NamedPipeClientStream(".", $"discord-ipc-{i}",
                    PipeDirection.InOut, PipeOptions.Asynchronous);
                await candidate.ConnectAsync(250).ConfigureAwait(false);

                string handshake = JsonSerializer.Serialize(new { v = 1, client_id = _appId });
                byte[] handshakeFrame = EncodeFrame(OpHandshake, handshake);
                await candidate.WriteAsync(handshakeFrame).ConfigureAwait(false);
                await candidate.FlushAsync().ConfigureAwait(false);

                byte[] header = new byte[8];
                // A full 8-byte reply header counts as success; the reply body is drained but not
                // inspected. A timeout throws and falls through to the next index.
                if (await ReadExactAsync(candidate, header, 500).ConfigureAwait(false) == header.Length)
                {
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4, 4));
                    // The body is read only for lengths from 1 to 16384 bytes; other lengths skip
                    // the read yet still accept the pipe.
                    if (length > 0 && length <= 16 * 1024)
                    {
                        var responseBody = new byte[length];
                        await ReadExactAsync(candidate, responseBody, 500).ConfigureAwait(false);
                    }

                    _pipe = candidate;
                    return true;
                }

                // A short header means the pipe closed during the handshake.
                candidate.Dispose();
            }
            catch
            {
                candidate?.Dispose();
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the bytes read, which is less than the buffer length only if the stream ends. The
    /// timeout covers the whole loop and surfaces as OperationCanceledException.
    /// </summary>
    private static async Task<int> ReadExactAsync(Stream stream, byte[] buffer, int timeoutMs)
    {
        using var cts = new CancellationTokenSource(timeoutMs);
        int offset = 0;
        while (offset < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(offset, buffer.Length - offset), cts.Token).ConfigureAwait(false);
            if (read == 0)
                break;
            offset += read;
        }
        return offset;
    }

    private void ClosePipe()
    {
        if (_pipe is null)
            return;

        try
        {
            if (_pipe.IsConnected)
            {
                byte[] close = EncodeFrame(OpClose, "{}");
                _pipe.Write(close);
            }
        }
        catch
        {
            // Ignore shutdown races.
        }

        // Disposal errors are ignored and _pipe is always nulled, so the next send reconnects.
        try { _pipe.Dispose(); } catch { }
        _pipe = null;
    }

    /// <summary>
    /// Length is the UTF-8 byte count. Opcode 1 with "{}" yields 10 bytes: 01 00 00 00, 02 00 00
    /// 00, then 7B 7D.
    /// </summary>
    internal static byte[] EncodeFrame(uint opcode, string jsonPayload)
    {
        byte[] payload = Encoding.UTF8.GetBytes(jsonPayload);
        var frame = new byte[8 + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), opcode);
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(4, 4), payload.Length);
        payload.CopyTo(frame, 8);
        return frame;
    }

    internal static string BuildActivityFrame(string details, string state,
        long? startTimestampUnixSeconds, int processId, string nonce)
    {
        Dictionary<string, object> activity = new()
        {
            ["details"] = details,
            ["state"] = state,
            ["assets"] = new Dictionary<string, string>
            {
                ["large_image"] = "blackout",
                ["large_text"] = "DayZ BLACKOUT Launcher"
            }
        };

        // Timestamps are added only when a start time is given.
        if (startTimestampUnixSeconds is { } start)
            activity["timestamps"] = new Dictionary<string, long> { ["start"] = start };

        // The anonymous member named activity carries the dictionary; each call gets a fresh nonce
        // from its caller.
        return JsonSerializer.Serialize(new
        {
            cmd = "SET_ACTIVITY",
            args = new { pid = processId, activity },
            nonce
        });
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        // Set before waiting, so sends that take the gate afterwards return without writing.
        _disposed = true;
        // Waits for a send or clear that holds the gate, so the pipe and gate are not closed under it.
        _gate.Wait();
        ClosePipe();
        _gate.Dispose();
    }
}
