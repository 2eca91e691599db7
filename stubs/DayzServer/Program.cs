// Stand-in for a DayZ game server's Steam query port, for trying and testing the launcher without
// a game server. It is not a game server: it answers A2S_INFO and A2S_RULES on a UDP port of
// 127.0.0.1 from a small JSON file, asks for a challenge first, and puts the game's mod list into
// the two-byte-named rules, in several pieces when it is long.
//
//   dotnet run --project stubs/DayzServer -- stubs/DayzServer/server.json 27016
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DayzServer;

public sealed record Mod(ulong Id, string Name);

public sealed record ServerConfig(string Name, string Map, int Players, int MaxPlayers, bool Password, string Version,
    int GamePort, string Tags, ushort DlcMask, Mod[] Mods);

public sealed class StandInServer : IDisposable
{
    private const int PieceBytes = 96;
    private const int PacketBytes = 1200;
    private readonly UdpClient _udp;
    private readonly ServerConfig _config;
    private readonly byte[] _challenge = RandomNumberGenerator.GetBytes(4);
    private readonly CancellationTokenSource _stop = new();

    public StandInServer(ServerConfig config, int port = 0)
    {
        _config = config;
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        Serving = ServeAsync();
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
    public Task Serving { get; }

    public static async Task Main(string[] args)
    {
        var config = JsonSerializer.Deserialize<ServerConfig>(File.ReadAllText(args[0]), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        using var server = new StandInServer(config, args.Length > 1 ? int.Parse(args[1]) : 27016);
        Console.WriteLine($"Answering Steam queries on 127.0.0.1:{server.Port} for game port {config.GamePort}. Ctrl+C stops.");
        await server.Serving;
    }

    private async Task ServeAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult request;
            try
            {
                request = await _udp.ReceiveAsync(_stop.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (SocketException) { continue; }
            var data = request.Buffer;
            if (data.Length < 9 || BinaryPrimitives.ReadInt32LittleEndian(data) != -1 || data[4] is not (0x54 or 0x56)) continue;
            // Every request must carry the challenge this server handed out; else it gets one.
            byte[] reply = !data.AsSpan(data.Length - 4).SequenceEqual(_challenge) ? [0xFF, 0xFF, 0xFF, 0xFF, 0x41, .. _challenge]
                : data[4] == 0x54 ? Info() : Rules();
            foreach (var packet in Split(reply))
                await _udp.SendAsync(packet, request.RemoteEndPoint, _stop.Token);
        }
    }

    private byte[] Info()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(-1);
        writer.Write((byte)0x49);
        writer.Write((byte)17);
        foreach (var text in new[] { _config.Name, _config.Map, "dayz", "DayZ" }) Text(writer, text);
        writer.Write((short)0);
        writer.Write([(byte)_config.Players, (byte)_config.MaxPlayers, 0, (byte)'d', (byte)'w', (byte)(_config.Password ? 1 : 0), 1]);
        Text(writer, _config.Version);
        // Extra data: game port, SteamID, keywords and game id.
        writer.Write((byte)0xB1);
        writer.Write((ushort)_config.GamePort);
        writer.Write(90000000000000000L + _config.GamePort);
        Text(writer, _config.Tags);
        writer.Write(221100L);
        writer.Flush();
        return stream.ToArray();
    }

    private byte[] Rules()
    {
        var block = ModBlock();
        var pieces = block.Chunk(PieceBytes).ToArray();
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(-1);
        writer.Write((byte)0x45);
        writer.Write((short)(pieces.Length + 2));
        for (var i = 0; i < pieces.Length; i++)
        {
            writer.Write([(byte)(i + 1), (byte)pieces.Length, 0]);
            writer.Write(Escape(pieces[i]));
            writer.Write((byte)0);
        }
        Text(writer, "allowedBuild");
        Text(writer, "0");
        Text(writer, "island");
        Text(writer, _config.Map);
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Version, flags, DLC mask with a hash a DLC, the mods (and one DLC entry a DLC) with their
    /// ids in as few bytes as they need, no signatures and an empty description.
    /// </summary>
    private byte[] ModBlock()
    {
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write([(byte)2, (byte)0]);
        writer.Write(_config.DlcMask);
        var dlc = Enumerable.Range(0, 16).Where(bit => (_config.DlcMask & (1 << bit)) != 0).ToArray();
        foreach (var bit in dlc) writer.Write((uint)bit);
        writer.Write((byte)(_config.Mods.Length + dlc.Length));
        foreach (var bit in dlc) Entry(writer, 0x10, 0, $"DLC {bit}");
        foreach (var mod in _config.Mods) Entry(writer, 0, mod.Id, mod.Name);
        writer.Write([(byte)0, (byte)0]);
        writer.Flush();
        return stream.ToArray();
    }

    private static void Entry(BinaryWriter writer, byte kind, ulong id, string name)
    {
        var idLength = (64 - System.Numerics.BitOperations.LeadingZeroCount(id) + 7) / 8;
        var nameBytes = Encoding.UTF8.GetBytes(name);
        writer.Write((uint)id);
        writer.Write((byte)(kind | idLength));
        writer.Write(BitConverter.GetBytes(id).AsSpan(0, idLength));
        writer.Write((byte)nameBytes.Length);
        writer.Write(nameBytes);
    }

    private static byte[] Escape(byte[] piece) => piece.SelectMany(value => value switch
    {
        0x01 => new byte[] { 0x01, 0x01 },
        0x00 => [0x01, 0x02],
        0xFF => [0x01, 0x03],
        _ => [value],
    }).ToArray();

    /// <summary>A reply longer than one packet goes out in numbered parts.</summary>
    private static IEnumerable<byte[]> Split(byte[] reply)
    {
        if (reply.Length <= PacketBytes)
        {
            yield return reply;
            yield break;
        }
        var parts = reply.Chunk(PacketBytes).ToArray();
        for (var i = 0; i < parts.Length; i++)
        {
            var header = new byte[12];
            BinaryPrimitives.WriteInt32LittleEndian(header, -2);
            BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 1);
            header[8] = (byte)parts.Length;
            header[9] = (byte)i;
            BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(10), PacketBytes);
            yield return [.. header, .. parts[i]];
        }
    }

    private static void Text(BinaryWriter writer, string text)
    {
        writer.Write(Encoding.UTF8.GetBytes(text));
        writer.Write((byte)0);
    }

    public void Dispose()
    {
        _stop.Cancel();
        _udp.Dispose();
    }
}
