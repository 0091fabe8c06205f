/*
 * Holds the signed update feed and the checks applied to it. Verify decodes the base64 signature
 * and checks it with Curve25519 over the exact raw bytes against the given public key. Only then
 * does it deserialize the JSON into per-platform Release entries, any of which may be absent.
 * IsNewer compares two dotted version strings numerically.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RemoteConnect.Core.Crypto;

namespace RemoteConnect.Core.Update;

/// <summary>The update feed: one signed JSON document naming the newest release per platform.</summary>
public sealed class UpdateManifest
{
    // The single signing key whose signatures are trusted by default.
    public const string ReleasePublicKey = "59W9nNsL42WZ+YsqahqzIExdQISgJPsOV/nn5lVOpmQ=";
    public const string ManifestUrl = "https://updates.example/version.json";
    public const string SignatureUrl = "https://updates.example/version.json.sig";

    public sealed class Release
    {
        [JsonPropertyName("version")] public string Version { get; set; } = "";
        /// <summary>Monotonic release number — a comparator independent of the 3-component version.
        /// Optional so a document without it still deserializes.</summary>
        [JsonPropertyName("build")] public int? Build { get; set; }
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
        [JsonPropertyName("size")] public long Size { get; set; }
    }

    [JsonPropertyName("windows")] public Release? Windows { get; set; }
    /// <summary>32-bit Windows, kept as a separate document entry rather than a per-document
    /// arch flag.</summary>
    [JsonPropertyName("windowsX86")] public Release? WindowsX86 { get; set; }
    [JsonPropertyName("mac")] public Release? Mac { get; set; }

    /// <summary>Signature first, parse second — unverified bytes are never deserialized.
    /// The key defaults to the hardcoded one, never the document's own.</summary>
    public static UpdateManifest Verify(byte[] json, string signatureBase64, string publicKeyBase64 = ReleasePublicKey)
    {
        byte[] signature;
        // Trimming tolerates surrounding whitespace, such as a trailing newline, in the signature
        // text; malformed base64 becomes InvalidDataException.
        try { signature = Convert.FromBase64String(signatureBase64.Trim()); }
        catch (FormatException) { throw new InvalidDataException("update signature is not base64"); }
        // A bad signature throws before any parsing, so the caller never receives a manifest built
        // from unverified bytes.
        if (!Curve25519.Verify(Convert.FromBase64String(publicKeyBase64), json, signature))
            throw new InvalidDataException("update manifest signature is invalid");
        // A document whose JSON is the literal null deserializes to null and is rejected as empty.
        return JsonSerializer.Deserialize<UpdateManifest>(json)
            ?? throw new InvalidDataException("empty update manifest");
    }

    /// <summary>A candidate is an update only if it's strictly newer — the feed is never trusted
    /// to be ordered with the running build in mind.</summary>
    public static bool IsNewer(string candidate, string current) =>
        Version.TryParse(candidate, out var a) && Version.TryParse(current, out var b) && a > b;
}
