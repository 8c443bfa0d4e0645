using System;
using System.IO;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace BriroVex;

/// <summary>
///     Shows the running game in Discord through Discord's local connection, handing over the game's process.
/// </summary>
internal static class DiscordPresence
{
    private const string GearsOfWar3 = "YOUR_DISCORD_APPLICATION_ID";

    /// <summary>
    ///     Everything fails quietly: a presence that does not show must never get in the way of the game itself.
    /// </summary>
    internal static void Start(int gameProcess)
    {
        stopped = false;
        // Runs in the background so the game starts without waiting on Discord.
        _ = Task.Run(async () =>
        {
            Stream? stream = null;
            try
            {
                stream = await ConnectAsync();
                if (stream == null)
                {
                    LauncherDiagnostics.Info("Discord presence: Discord is not running.");
                    return;
                }
                // The opcode 0 handshake carries the client id. Its reply is read before any
                // command is sent.
                await SendAsync(stream, 0, new JsonObject { ["v"] = 1, ["client_id"] = GearsOfWar3 });
                await ReadAsync(stream);
                // Opcode 1 carries commands. The pid ties the activity to the game's process.
                await SendAsync(stream, 1, new JsonObject
                {
                    ["cmd"] = "SET_ACTIVITY",
                    ["nonce"] = Guid.NewGuid().ToString(),
                    ["args"] = new JsonObject
                    {
                        ["pid"] = gameProcess,
                        ["activity"] = new JsonObject
                        {
                            ["timestamps"] = new JsonObject { ["start"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() },
                        },
                    },
                });
                string reply = await ReadAsync(stream);
                // Error replies are logged verbatim for diagnosis.
                LauncherDiagnostics.Info("Discord presence: " + (reply.Contains("\"evt\":\"ERROR\"")
                    ? reply
                    : "set to Gears of War 3."));
                // Stored only after the activity was sent, so Stop closes only a connection that
                // got this far. A Stop that came earlier found nothing to close, so it runs again.
                connection = stream;
                if (stopped) Stop();
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or
                SocketException or UnauthorizedAccessException or OperationCanceledException)
            {
                stream?.Dispose();
                LauncherDiagnostics.Info("Discord presence skipped: " + ex.Message);
            }
        });
    }

    /// <summary>
    ///     Closing the pipe is what clears the activity when the connection is dropped.
    /// </summary>
    internal static void Stop()
    {
        // Cleared before disposing, so a second Stop finds null and does nothing.
        stopped = true;
        Stream open = connection;
        connection = null;
        try
        {
            open?.Dispose();
        }
        catch (IOException)
        {
            // already gone
        }
    }

    private static Stream connection;
    private static volatile bool stopped;

    /// <summary>
    ///     Tries Discord's ten local connection endpoints in turn.
    /// </summary>
    private static async Task<Stream> ConnectAsync()
    {
        // Tries endpoints discord-ipc-0 through discord-ipc-9, stopping at the first that answers.
        for (var index = 0; index < 10; index++)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    var pipe = new NamedPipeClientStream(
                        ".", "discord-ipc-" + index, PipeDirection.InOut, PipeOptions.Asynchronous);
                    try
                    {
                        // Waits 300 ms per pipe, so ten absent pipes take about 3 seconds.
                        await pipe.ConnectAsync(300);
                        return pipe;
                    }
                    catch
                    {
                        pipe.Dispose();
                        throw;
                    }
                }
                // Outside Windows the socket lives in XDG_RUNTIME_DIR, or in the temp path when
                // that is unset.
                string directory = Environment.GetEnvironmentVariable("XDG_RUNTIME_DIR") ?? Path.GetTempPath();
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try
                {
                    await socket.ConnectAsync(new UnixDomainSocketEndPoint(
                        Path.Combine(directory, "discord-ipc-" + index)));
                    // ownsSocket makes disposing the stream close the socket as well.
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            }
            catch (Exception ex) when (ex is TimeoutException or IOException or SocketException)
            {
                // this candidate is not running
            }
        }
        return null;
    }

    /// <summary>
    ///     Discord's transport: opcode and length as little-endian 32-bit values, then the JSON text.
    /// </summary>
    private static async Task SendAsync(Stream stream, int opcode, JsonObject body)
    {
        byte[] payload = Encoding.UTF8.GetBytes(body.ToJsonString());
        // The frame is an 8-byte header plus the payload. A 40-byte JSON body gives a 48-byte
        // frame.
        var frame = new byte[8 + payload.Length];
        BitConverter.TryWriteBytes(frame.AsSpan(0), opcode);
        BitConverter.TryWriteBytes(frame.AsSpan(4), payload.Length);
        payload.CopyTo(frame, 8);
        await stream.WriteAsync(frame);
        await stream.FlushAsync();
    }

    private static async Task<string> ReadAsync(Stream stream)
    {
        var header = new byte[8];
        // Each read is limited to 5 seconds. A TimeoutException ends the attempt through the catch
        // in Start.
        await stream.ReadExactlyAsync(header).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        // The body length comes from header bytes 4 to 7. The opcode in bytes 0 to 3 is not
        // checked.
        var body = new byte[BitConverter.ToInt32(header, 4)];
        await stream.ReadExactlyAsync(body).AsTask().WaitAsync(TimeSpan.FromSeconds(5));
        return Encoding.UTF8.GetString(body);
    }
}
