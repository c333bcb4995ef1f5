/*
 * Serves the status response once per connection and then closes it, unlike a real Minecraft
 * server, which goes on to answer the ping packet that follows; a handshake asking for login is
 * dropped instead of answered.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

// Stand-in for a Minecraft server: answers the handshake and the status request on 127.0.0.1
// with a status JSON built from the player counts it is given.
internal sealed class StatusServer : IDisposable
{
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly int online, max;
    public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

    public StatusServer(int online, int max)
    {
        this.online = online; this.max = max;
        listener.Start();
        Task.Run(Serve);
    }
    public void Dispose() { listener.Stop(); }

    static int ReadVarInt(Stream s)
    {
        int value = 0;
        for (int i = 0; i < 5; i++) {
            int b = s.ReadByte();
            if (b < 0) throw new IOException();
            value |= (b & 0x7F) << (7 * i);
            if ((b & 0x80) == 0) return value;
        }
        throw new IOException();
    }
    static void WriteVarInt(Stream s, int n)
    {
        uint u = (uint)n;
        do { byte b = (byte)(u & 0x7F); u >>= 7; if (u != 0) b |= 0x80; s.WriteByte(b); } while (u != 0);
    }
    static MemoryStream ReadPacket(Stream s)
    {
        var data = new byte[ReadVarInt(s)];
        for (int read = 0; read < data.Length; ) {
            int n = s.Read(data, read, data.Length - read);
            if (n <= 0) throw new IOException();
            read += n;
        }
        return new MemoryStream(data);
    }

    async Task Serve()
    {
        while (true) {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
            try {
                using (client)
                using (var network = client.GetStream()) {
                    var handshake = ReadPacket(network);
                    if (ReadVarInt(handshake) != 0) continue;
                    ReadVarInt(handshake);                                       // protocol
                    int address = ReadVarInt(handshake);
                    handshake.Position += address + 2;                           // address, port
                    if (ReadVarInt(handshake) != 1 || ReadVarInt(ReadPacket(network)) != 0) continue;
                    byte[] json = Encoding.UTF8.GetBytes("{\"version\":{\"name\":\"1.20.1\",\"protocol\":763},\"players\":{\"online\":"
                        + online + ",\"max\":" + max + "},\"description\":{\"text\":\"Stargate Expedition\"}}");
                    var body = new MemoryStream();
                    WriteVarInt(body, 0); WriteVarInt(body, json.Length); body.Write(json, 0, json.Length);
                    var packet = new MemoryStream();
                    WriteVarInt(packet, (int)body.Length); body.WriteTo(packet);
                    packet.WriteTo(network);
                }
            } catch (IOException) { }
        }
    }
}
