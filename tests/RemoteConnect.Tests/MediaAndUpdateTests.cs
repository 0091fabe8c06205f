/*
 * AnnexB and the colour conversions on a frame built here, the wake-on-LAN packet, the signed
 * update manifest, and the password attempt limiter.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteConnect.Core.Crypto;
using RemoteConnect.Core.Media;
using RemoteConnect.Core.Transport;
using RemoteConnect.Core.Update;
using Xunit;

namespace RemoteConnect.Tests;

/// <summary>
/// Every fact builds its input in memory and checks one component's output, except the wake-on-LAN
/// fact, which binds a real UDP socket on port 9 and reads back what WakeOnLan.Send put on the
/// network; the shared collection keeps it from running at the same time as the relay tests that
/// bind the same port. The manifest fact signs its JSON with a freshly generated key, so no stored
/// key is involved. The limiter fact passes explicit timestamps, so its waits and lockouts follow
/// exactly from the numbers given rather than from the clock.
/// </summary>
[Collection("UDP port 9")]
public sealed class MediaAndUpdateTests
{
    [Fact]
    public void AnnexB_moves_parameter_sets_out_of_band_and_back_in()
    {
        // The first byte of each unit carries the H.264 NAL type in its low five bits: 0x67 is a
        // sequence parameter set, 0x68 a picture parameter set and 0x65 an IDR slice.
        byte[] sps = [0x67, 0x42, 0, 0x1F], pps = [0x68, 0xCE], idr = [0x65, 0x88, 0x84, 0];
        // Mixes 4-byte and 3-byte start codes and puts an access unit delimiter (0x09) between the
        // parameter sets and the slice, so the parser must accept both start code lengths and drop
        // the delimiter.
        byte[] annexB = [0, 0, 0, 1, .. sps, 0, 0, 1, .. pps, 0, 0, 0, 1, 0x09, 0xF0, 0, 0, 1, .. idr, 0];

        var unit = AnnexB.ToAvcc(annexB);
        Assert.True(unit.IsKeyframe);
        Assert.Equal(sps, unit.Sps);
        Assert.Equal(pps, unit.Pps);
        // The length prefix is 3, not 4 or 5: the IDR's own trailing zero byte and the extra zero
        // after it are both stripped as padding, and only the slice remains in the AVCC sample.
        Assert.Equal([0, 0, 0, 3, 0x65, 0x88, 0x84], unit.Avcc);

        var sets = new List<byte[]> { sps, pps };
        // Sizing pass and writing pass take the same arguments (4-byte length prefixes, the
        // parameter sets), and the write must return exactly the size computed here.
        var back = new byte[AnnexB.AnnexBLength(unit.Avcc, 4, sets)];
        Assert.Equal(back.Length, AnnexB.WriteAnnexB(unit.Avcc, 4, sets, back));
        // On the way back each parameter set is written in front of the slice, and every unit gets
        // a 4-byte start code, including the PPS that arrived with a 3-byte one.
        Assert.Equal([0, 0, 0, 1, .. sps, 0, 0, 0, 1, .. pps, 0, 0, 0, 1, 0x65, 0x88, 0x84], back);
    }

    [Fact]
    public void FrameConverter_keeps_colours_through_NV12_and_sizes_to_even_dimensions()
    {
        // A 2560x1440 source capped at 1280 is halved to 1280x720, keeping the 16:9 shape.
        Assert.Equal((1280, 720), FrameConverter.TargetSize(2560, 1440, 1280));
        // Under a cap of 2048 nothing shrinks, but odd sides are rounded down to even: 101x51
        // becomes 100x50, as NV12 chroma covers 2x2 blocks.
        Assert.Equal((100, 50), FrameConverter.TargetSize(101, 51, 2048));

        const int width = 4, height = 2;
        var bgra = new byte[width * height * 4];
        // Columns 0 and 1 are red (BGRA 0,0,200) and columns 2 and 3 blue, so every 2x2 chroma
        // block holds one colour and subsampling loses nothing beyond rounding.
        for (var x = 0; x < width; x++)
            for (var y = 0; y < height; y++)
                (x < 2 ? new byte[] { 0, 0, 200, 255 } : new byte[] { 200, 0, 0, 255 }).CopyTo(bgra, (y * width + x) * 4);
        var nv12 = new byte[FrameConverter.Nv12Size(width, height)];
        FrameConverter.BgraToNv12(bgra, width, height, width * 4, nv12, width, height);
        var back = new byte[bgra.Length];
        FrameConverter.Nv12ToBgra(nv12, width, height, width, height, back, width * 4);
        // The ±6 margin absorbs the rounding of the two colour-space conversions.
        for (var i = 0; i < bgra.Length; i++) Assert.InRange(back[i], bgra[i] - 6, bgra[i] + 6);
        // A destination of 3x2 has an odd width, which the converter rejects with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => FrameConverter.BgraToNv12(bgra, width, height, width * 4, nv12, 3, 2));
    }

    [Fact]
    public void Wake_on_LAN_sends_the_magic_packet_for_a_MAC_and_skips_a_bad_one()
    {
        using var listener = new UdpClient();
        // ReuseAddress lets this socket bind port 9 alongside another socket that may hold it;
        // binding before Send makes sure the broadcast is not missed.
        listener.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        listener.Client.Bind(new IPEndPoint(IPAddress.Any, 9));

        // Send returns zero when its only address cannot be parsed, and a positive count once a
        // valid MAC is sent.
        Assert.Equal(0, WakeOnLan.Send(["not a mac"]));
        Assert.True(WakeOnLan.Send(["aa:bb:cc:dd:ee:0f"]) > 0);

        var remote = new IPEndPoint(IPAddress.Any, 0);
        listener.Client.ReceiveTimeout = 5000;
        var packet = listener.Receive(ref remote);
        // 102 bytes is a 6-byte 0xFF preamble followed by the MAC repeated 16 times (6 + 16 × 6).
        Assert.Equal(102, packet.Length);
        Assert.All(packet[..6], b => Assert.Equal(0xFF, b));
        // The lower-case hex in the input comes out as the same bytes as upper case.
        for (var i = 0; i < 16; i++) Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC, 0xDD, 0xEE, 0x0F }, packet[(6 + i * 6)..(12 + i * 6)]);
    }

    [Fact]
    public void Update_manifest_verifies_its_signature_and_refuses_a_tampered_copy()
    {
        var key = Curve25519.SigningKey.Generate();
        var json = Encoding.UTF8.GetBytes("""{"windows":{"version":"2.1.0","build":7,"url":"https://updates.example/rc.msi","sha256":"ab","size":5}}""");
        var signature = Convert.ToBase64String(key.Sign(json));
        var publicKey = Convert.ToBase64String(key.PublicKey);

        // The trailing newline after the base64 signature is accepted.
        var manifest = UpdateManifest.Verify(json, signature + "\n", publicKey);
        Assert.Equal(("2.1.0", 7), (manifest.Windows!.Version, manifest.Windows.Build));
        Assert.Null(manifest.Mac);
        // 2.1.0 beats 2.0.9 on its second component; an equal version is not newer.
        Assert.True(UpdateManifest.IsNewer("2.1.0", "2.0.9"));
        Assert.False(UpdateManifest.IsNewer("2.1.0", "2.1.0"));

        // Changing the version inside the signed bytes must break the signature check.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(json).Replace("2.1.0", "9.1.0"));
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Verify(tampered, signature, publicKey));
        // Without the generated public key the same valid signature is refused.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Verify(json, signature));
        // A signature that is not valid base64 fails as InvalidDataException rather than a format
        // error.
        Assert.Throws<InvalidDataException>(() => UpdateManifest.Verify(json, "!!", publicKey));
    }

    [Fact]
    public void Password_limiter_makes_a_device_wait_then_locks_it_out()
    {
        var limiter = new PasswordAttemptLimiter(perDeviceLimit: 3, overallLimit: 10);
        byte[] device = [1], other = [2];
        var t = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // With a limit of 3, the first failure only imposes a delay: the device must wait at that
        // instant but is allowed again one second later.
        Assert.False(limiter.RecordFailure(device, t));
        Assert.Equal(PasswordAttemptLimiter.Verdict.Wait, limiter.Check(device, t).Verdict);
        Assert.Equal(PasswordAttemptLimiter.Verdict.Allowed, limiter.Check(device, t.AddSeconds(1)).Verdict);
        Assert.False(limiter.RecordFailure(device, t.AddSeconds(1)));
        // The third failure reaches the per-device limit, so RecordFailure returns true.
        Assert.True(limiter.RecordFailure(device, t.AddSeconds(3)));

        var locked = limiter.Check(device, t.AddSeconds(4));
        // The lockout counts 15 minutes from the third failure at t+3, so at t+4 the remaining
        // delay is 15 minutes less one second.
        Assert.Equal((PasswordAttemptLimiter.Verdict.Locked, TimeSpan.FromMinutes(15) - TimeSpan.FromSeconds(1)), (locked.Verdict, locked.Delay));
        // Three failures from one device stay under the overall limit of 10, so another device is
        // unaffected.
        Assert.Equal(PasswordAttemptLimiter.Verdict.Allowed, limiter.Check(other, t.AddSeconds(10)).Verdict);
        limiter.RecordSuccess(device);
        // RecordSuccess clears the device's record, lifting the lockout before it would expire.
        Assert.Equal(PasswordAttemptLimiter.Verdict.Allowed, limiter.Check(device, t.AddSeconds(10)).Verdict);
    }
}
