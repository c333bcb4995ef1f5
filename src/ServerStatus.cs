/*
 * Reports a game server's status as a short French text. When the address has no port, a DNS SRV
 * lookup under the "_minecraft._tcp." name may replace the host and port. It then opens a TCP
 * connection, sends a handshake and a status request as length-prefixed packets, and reads one
 * length-prefixed reply whose JSON gives the player counts. Failures and timeouts become fixed
 * status strings instead of exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

internal sealed class ServerStatus
{
    [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode)]
    private static extern int DnsQuery(string name, ushort type, uint options, IntPtr extra, out IntPtr result, IntPtr reserved);
    [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
    private static extern void DnsRecordListFree(IntPtr list, int freeType);

    /// <summary>
    /// Writes seven bits per byte, low bits first, with the high bit set while more follow. For
    /// example, 300 gives 0xAC 0x02. A negative n is cast to uint, so it always takes five bytes.
    /// </summary>
    private static void WriteVarInt(Stream s, int n)
    {
        uint u = (uint)n;
        do
        {
            byte b = (byte)(u & 0x7Fu);
            u >>= 7;
            if (u != 0) b |= 0x80;
            s.WriteByte(b);
        }
        while (u != 0);
    }

    /// <summary>
    /// Accepts at most five bytes. It throws IOException on end of stream or when the fifth byte
    /// still has its continuation bit set.
    /// </summary>
    private static int ReadVarInt(Stream s)
    {
        int value = 0;
        for (int i = 0; i < 5; i++)
        {
            int b = s.ReadByte();
            if (b < 0) throw new IOException();
            value |= (b & 0x7F) << (7 * i);
            if ((b & 0x80) == 0) return value;
        }
        throw new IOException();
    }

    private static void WriteString(Stream s, string text)
    {
        byte[] b = Encoding.UTF8.GetBytes(text);
        WriteVarInt(s, b.Length);
        s.Write(b, 0, b.Length);
    }

    /// <summary>
    /// Each packet is preceded by its byte length as a VarInt.
    /// </summary>
    private static void WritePacket(Stream network, byte[] packet)
    {
        WriteVarInt(network, packet.Length);
        network.Write(packet, 0, packet.Length);
    }

    public static Task<string> Query(string address)
    {
        return Task.Run<string>(() =>
        {
            if (string.IsNullOrWhiteSpace(address)) return "ADRESSE À CONFIGURER";
            try
            {
                string[] parts = address.Split(':');
                string host = parts[0];
                string connectHost = host;
                // A port that isn't a number makes int.Parse throw, which the outer catch turns
                // into the unreachable text.
                int port = parts.Length == 2 ? int.Parse(parts[1]) : 25565;
                IntPtr list, record;
                // The SRV lookup (DNS type 33) is only tried when no explicit port was given; a
                // failed lookup keeps the host and the default port.
                if (parts.Length == 1 && DnsQuery("_minecraft._tcp." + host, 33, 0, IntPtr.Zero, out list, IntPtr.Zero) == 0)
                {
                    try
                    {
                        for (record = list; record != IntPtr.Zero; record = Marshal.ReadIntPtr(record))
                        {
                            // Records of other types in the returned list are skipped; only the
                            // first SRV record's target and port are used.
                            if ((ushort)Marshal.ReadInt16(record, 16) != 33) continue;
                            connectHost = Marshal.PtrToStringUni(Marshal.ReadIntPtr(record, 32)).TrimEnd('.');
                            port = (ushort)Marshal.ReadInt16(record, 44);
                            break;
                        }
                    }
                    finally { DnsRecordListFree(list, 1); }
                }

                using (TcpClient client = new TcpClient())
                {
                    // The elapsed time covers the connection and the whole exchange up to the
                    // returned text.
                    Stopwatch ping = Stopwatch.StartNew();
                    if (!client.ConnectAsync(connectHost, port).Wait(3500)) return "SERVEUR INJOIGNABLE";
                    client.ReceiveTimeout = 3500;
                    client.SendTimeout = 3500;
                    using (NetworkStream network = client.GetStream())
                    {
                        using (MemoryStream handshake = new MemoryStream())
                        {
                            WriteVarInt(handshake, 0);
                            WriteVarInt(handshake, 763);
                            // The handshake carries the host as typed, not the SRV target,
                            // followed by the port in big-endian order.
                            WriteString(handshake, host);
                            handshake.WriteByte((byte)(port >> 8));
                            handshake.WriteByte((byte)(port & 255));
                            // Next state 1 asks for a status reply rather than a login.
                            WriteVarInt(handshake, 1);
                            WritePacket(network, handshake.ToArray());
                            // The status request is an empty packet holding only packet id 0.
                            WritePacket(network, new byte[] { 0 });
                            int length = ReadVarInt(network);
                            // A claimed length outside 1 byte to 1 MiB is rejected before any
                            // buffer is allocated.
                            if (length < 1 || length > 1048576) return "RÉPONSE INVALIDE";
                            byte[] data = new byte[length];
                            int offset = 0;
                            // NetworkStream.Read can return fewer bytes than asked, so it loops
                            // until the packet is complete and throws if the connection closes
                            // first.
                            while (offset < length)
                            {
                                int read = network.Read(data, offset, length - offset);
                                if (read <= 0) throw new IOException();
                                offset += read;
                            }
                            using (MemoryStream packet = new MemoryStream(data))
                            {
                                // The reply must carry packet id 0, followed by the JSON as a
                                // length-prefixed UTF-8 string.
                                if (ReadVarInt(packet) != 0) throw new IOException();
                                int jsonLength = ReadVarInt(packet);
                                if (jsonLength < 0 || jsonLength > length) throw new IOException();
                                byte[] json = new byte[jsonLength];
                                if (packet.Read(json, 0, jsonLength) != jsonLength) throw new IOException();
                                object status = Data.Json.DeserializeObject(Encoding.UTF8.GetString(json));
                                object players = Data.Get(status, "players");
                                return "EN LIGNE · " + Data.Str(players, "online") + " / " + Data.Str(players, "max") + " JOUEURS · " + ping.ElapsedMilliseconds + " ms";
                            }
                        }
                    }
                }
            }
            catch { return "SERVEUR INJOIGNABLE"; }
        });
    }
}
