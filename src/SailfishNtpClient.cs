using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace EldaZo;

/// <summary>
/// Simple SNTP client (RFC 4330). One sync in the background corrects the system clock by the
/// offset the server reports; every message's timestampMs is read from here.
/// </summary>
internal sealed class SailfishNtpClient
{
    /// <summary>Seconds from the NTP era (1900-01-01) to the Unix epoch.</summary>
    private const long NtpToUnixSeconds = 2208988800L;

    internal static SailfishNtpClient Instance { get; } = new();

    private long _offsetMs;
    private int _started;

    private SailfishNtpClient() { }

    /// <summary>
    /// Returns at once; the request runs in the background. Any failure leaves the offset at zero,
    /// and only the first call starts a sync.
    /// </summary>
    internal void StartSync()
    {
        if (Interlocked.Exchange(ref _started, 1) == 1) return;
        _ = Task.Run(Sync);
    }

    /// <summary>System UTC clock plus the offset, in Unix milliseconds.</summary>
    internal string GetUtcTimeMsString() =>
        (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + Interlocked.Read(ref _offsetMs))
            .ToString(CultureInfo.InvariantCulture);

    private void Sync()
    {
        try
        {
            var server = Environment.GetEnvironmentVariable("SF_NTP_SERVER") ?? "pool.ntp.org";
            using var udp = new UdpClient();
            udp.Client.ReceiveTimeout = 1000;
            udp.Connect(server, 123);

            // LI 0, version 4, mode 3 (client); the transmit timestamp comes back as the originate
            // timestamp.
            var request = new byte[48];
            request[0] = 0x23;
            var t1 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            WriteTimestamp(request, 40, t1);
            udp.Send(request, request.Length);

            IPEndPoint? remote = null;
            var reply = udp.Receive(ref remote);
            var t4 = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

            // A valid answer is a server packet (mode 4) that echoes our transmit timestamp and
            // carries its own receive and transmit times.
            if (reply.Length < 48 || (reply[0] & 0x07) != 4) return;
            if (!reply.AsSpan(24, 8).SequenceEqual(request.AsSpan(40, 8))) return;
            var t2 = ReadTimestamp(reply, 32);
            var t3 = ReadTimestamp(reply, 40);
            if (t2 == null || t3 == null) return;

            Interlocked.Exchange(ref _offsetMs, ((t2.Value - t1) + (t3.Value - t4)) / 2);
        }
        catch { /* no network, no answer: keep the system clock */ }
    }

    private static void WriteTimestamp(byte[] buffer, int offset, long unixMs)
    {
        var seconds = (ulong)(unixMs / 1000 + NtpToUnixSeconds);
        var fraction = (ulong)(unixMs % 1000) * 0x100000000UL / 1000;
        BinaryPrimitives.WriteUInt64BigEndian(buffer.AsSpan(offset), (seconds << 32) | fraction);
    }

    /// <summary>Unix milliseconds of an NTP timestamp, or null for the zero (unset) timestamp.</summary>
    private static long? ReadTimestamp(byte[] buffer, int offset)
    {
        var value = BinaryPrimitives.ReadUInt64BigEndian(buffer.AsSpan(offset));
        if (value == 0) return null;
        var seconds = (long)(value >> 32) - NtpToUnixSeconds;
        var ms = (long)((value & 0xFFFFFFFFUL) * 1000 >> 32);
        return seconds * 1000 + ms;
    }
}
