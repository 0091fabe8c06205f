/*
 * Sets up an authenticated, encrypted channel between host and viewer. Each side sends
 * SessionInit, which signs its fresh X25519 ephemeral key with its long-term Ed25519 key.
 * Establish checks the peer's signature, runs X25519 and derives one ChaCha20-Poly1305 key per
 * direction. Seal and Open throw until Establish has run; outgoing frames are numbered by a
 * counter that also forms the nonce, and ReplayWindow refuses incoming counters already seen or
 * too far behind. One lock guards the keys, counter and window, while encryption itself runs
 * outside it.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using RemoteConnect.Core.Protocol;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace RemoteConnect.Core.Crypto;

public sealed class HandshakeException : Exception
{
    public HandshakeException(string message) : base(message) { }
}

public sealed class SecureSession
{
    private static readonly byte[] SignatureContext = Encoding.UTF8.GetBytes("remoteconnect-session");
    private static readonly byte[] HostToViewerInfo = Encoding.UTF8.GetBytes("remoteconnect-h2v");
    private static readonly byte[] ViewerToHostInfo = Encoding.UTF8.GetBytes("remoteconnect-v2h");

    private readonly object _lock = new();
    private readonly SessionRole _role;
    private readonly Curve25519.AgreementKey _ephemeral;
    private byte[]? _sendKey;
    private byte[]? _receiveKey;
    private ulong _sendCounter;
    private ReplayWindow _replay = new();

    public SecureSession(SessionRole role) : this(role, Curve25519.AgreementKey.Generate()) { }

    internal SecureSession(SessionRole role, Curve25519.AgreementKey ephemeral)
    {
        _role = role;
        _ephemeral = ephemeral;
    }

    public bool IsEstablished { get { lock (_lock) return _sendKey != null; } }

    public SessionInitMessage SessionInit(Curve25519.SigningKey signingKey)
    {
        var ephemeral = _ephemeral.PublicKey;
        return new SessionInitMessage
        {
            EphemeralKey = ephemeral,
            Signature = signingKey.Sign([.. SignatureContext, .. ephemeral]),
        };
    }

    /// The static signing key is the authentication: it signs the ephemeral key,
    /// which both peers then fold into the traffic keys.
    public void Establish(SessionInitMessage peerInit, byte[] peerSigningKey)
    {
        if (!Curve25519.Verify(peerSigningKey, [.. SignatureContext, .. peerInit.EphemeralKey], peerInit.Signature))
            throw new HandshakeException("bad session signature");

        var shared = _ephemeral.SharedSecret(peerInit.EphemeralKey);
        var mine = _ephemeral.PublicKey;
        // Ordering the two ephemeral keys bytewise gives both peers the same salt. If this side's
        // key starts with 01 and the peer's with 02, both sides build the 01 key followed by the
        // 02 key.
        var salt = mine.AsSpan().SequenceCompareTo(peerInit.EphemeralKey) <= 0
            ? mine.Concat(peerInit.EphemeralKey).ToArray()
            : peerInit.EphemeralKey.Concat(mine).ToArray();
        var hostToViewer = Curve25519.Hkdf(shared, salt, HostToViewerInfo);
        var viewerToHost = Curve25519.Hkdf(shared, salt, ViewerToHostInfo);

        lock (_lock)
        {
            // The host sends on the host-to-viewer key and the viewer receives on it, so each
            // direction has its own key.
            _sendKey = _role == SessionRole.Host ? hostToViewer : viewerToHost;
            _receiveKey = _role == SessionRole.Host ? viewerToHost : hostToViewer;
            _sendCounter = 0;
            _replay = new ReplayWindow();
        }
    }

    public WireFrame Seal(WireFrame frame)
    {
        byte[] sendKey;
        ulong counter;
        lock (_lock)
        {
            sendKey = _sendKey ?? throw new HandshakeException("session not established");
            // Post-increment gives successive Seal calls distinct counters, starting at 0 after
            // Establish.
            counter = _sendCounter++;
        }

        var nonce = new byte[12];
        // The nonce is 4 zero bytes followed by the counter in big-endian order. Counter 1 gives
        // eleven zero bytes and then 01.
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4), counter);
        var plain = new byte[1 + frame.Payload.Length];
        plain[0] = (byte)frame.Type;
        frame.Payload.CopyTo(plain, 1);

        var cipher = new ChaCha20Poly1305();
        cipher.Init(true, new AeadParameters(new KeyParameter(sendKey), 128, nonce));
        // Output is the nonce, then the ciphertext of the type byte plus payload, then the 16-byte
        // tag.
        var output = new byte[12 + cipher.GetOutputSize(plain.Length)];
        nonce.CopyTo(output, 0);
        var length = cipher.ProcessBytes(plain, 0, plain.Length, output, 12);
        cipher.DoFinal(output, 12 + length);

        return new WireFrame(FrameType.Encrypted, output);
    }

    public WireFrame Open(WireFrame frame)
    {
        if (frame.Type != FrameType.Encrypted)
            throw new MalformedFrameException("not an encrypted frame");

        byte[] receiveKey;
        lock (_lock) receiveKey = _receiveKey ?? throw new HandshakeException("session not established");

        // 29 bytes is the least a sealed frame can hold: a 12-byte nonce, a 16-byte tag and the
        // inner type byte.
        if (frame.Payload.Length < 12 + 16 + 1)
            throw new MalformedFrameException("sealed frame too short");

        if (BinaryPrimitives.ReadUInt32BigEndian(frame.Payload.AsSpan(0, 4)) != 0)
            throw new CryptographicException("bad nonce");
        var counter = BinaryPrimitives.ReadUInt64BigEndian(frame.Payload.AsSpan(4, 8));
        // The replay check runs before decryption, but the counter is marked only after the tag
        // verifies, so a forged frame cannot use up a counter.
        lock (_lock)
        {
            if (!_replay.IsFresh(counter))
                throw new CryptographicException("replayed frame");
        }

        var cipher = new ChaCha20Poly1305();
        cipher.Init(false, new AeadParameters(new KeyParameter(receiveKey), 128, frame.Payload[..12]));
        var body = frame.Payload.AsSpan(12);
        var output = new byte[cipher.GetOutputSize(body.Length)];
        int length;
        try
        {
            var processed = cipher.ProcessBytes(body.ToArray(), 0, body.Length, output, 0);
            length = processed + cipher.DoFinal(output, processed);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            throw new CryptographicException("decryption failed");
        }
        lock (_lock) _replay.Mark(counter);

        var innerType = output[0];
        if (!Enum.IsDefined(typeof(FrameType), innerType))
            throw new MalformedFrameException($"unknown inner frame type {innerType}");
        return new WireFrame((FrameType)innerType, output[1..length]);
    }
}

/// <summary>
/// Remembers which of the last 1024 counters have been accepted, with one bit per counter spread
/// over 16 words and indexed by the counter modulo 1024.
/// </summary>
internal sealed class ReplayWindow
{
    public const ulong Size = 1024;

    private readonly ulong[] _bits = new ulong[Size / 64];
    private ulong? _highest;

    public bool IsFresh(ulong counter)
    {
        if (_highest is not { } highest || counter > highest) return true;
        // Counters 1024 or more below the highest are refused. With highest 2000, counter 976 is
        // stale, while 977 passes if it has not been seen.
        return highest - counter < Size && !IsSet(counter);
    }

    public void Mark(ulong counter)
    {
        if (_highest is { } highest && counter <= highest) { Set(counter); return; }

        var fresh = _highest is { } top ? top + 1 : 0;
        // Slots between the old highest and the new counter held counters that have just left the
        // window, so they are cleared. When 1024 or more slots would need clearing, the whole
        // array is cleared instead. From highest 5, marking 8 clears slots 6 to 8.
        if (counter - fresh >= Size)
        {
            Array.Clear(_bits);
        }
        else
        {
            for (var position = fresh; position <= counter; position++) Clear(position);
        }
        _highest = counter;
        Set(counter);
    }

    private bool IsSet(ulong counter) => ((_bits[(counter % Size) / 64] >> (int)(counter % 64)) & 1) != 0;
    private void Set(ulong counter) => _bits[(counter % Size) / 64] |= 1UL << (int)(counter % 64);
    private void Clear(ulong counter) => _bits[(counter % Size) / 64] &= ~(1UL << (int)(counter % 64));
}
