/*
 * Parses a JSON release manifest into a record and rejects any manifest whose schema, version,
 * platform, hash, size or download location differs from the fixed expectations. Any mismatch
 * throws InvalidDataException. A manifest that passes yields its version, its download URL, its
 * hash upper-cased and its size.
 */
using System.Text.Json;

namespace ZenbeTra.Services;

public sealed record CodexReleaseManifest(
    string Version,
    Uri DownloadUrl,
    string Sha256,
    long Size)
{
    public const string ManifestUrl = "https://cydevik.pro/downloads/codex/manifest.json";
    public const string BootstrapVersion = "0.156.1";

    public static CodexReleaseManifest Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // The root-kind test runs first, so a non-object root is rejected before GetProperty is
        // called. A missing or non-numeric schema_version throws from GetProperty or GetInt32
        // rather than reaching the custom exception.
        if (root.ValueKind is not JsonValueKind.Object
            || root.GetProperty("schema_version").GetInt32() is not 1)
        {
            throw new InvalidDataException("Codex版本清单格式不受支持。");
        }

        var version = root.GetProperty("codex_version").GetString();
        var platform = root.GetProperty("platform").GetString();
        var url = root.GetProperty("download_url").GetString();
        var sha = root.GetProperty("sha256").GetString();
        var size = root.GetProperty("size").GetInt64();

        // Every condition must hold. The version must equal BootstrapVersion exactly and the hash
        // must be 64 hex characters. The size must be from 1 to 1,000,000,000 bytes. The URL must
        // be absolute HTTPS on port 443 with no query or fragment, and its host and its path,
        // built from the version, must match.
        if (version != BootstrapVersion
            || !System.Text.RegularExpressions.Regex.IsMatch(version, @"^\d+\.\d+\.\d+$",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            || platform != "windows-x64"
            || sha is null
            || !System.Text.RegularExpressions.Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$")
            || size is < 1 or > 1_000_000_000
            || !Uri.TryCreate(url, UriKind.Absolute, out var downloadUrl)
            || downloadUrl.Scheme != Uri.UriSchemeHttps
            || downloadUrl.Host != "cydevik.pro"
            || downloadUrl.Port != 443
            || !string.IsNullOrEmpty(downloadUrl.Query)
            || !string.IsNullOrEmpty(downloadUrl.Fragment)
            || downloadUrl.AbsolutePath !=
               $"/downloads/codex/{version}/windows-x64/codex-windows-x64.zip")
        {
            throw new InvalidDataException("Codex版本清单内容无效。");
        }

        // The hash is upper-cased to the same form that Convert.ToHexString produces.
        return new(version, downloadUrl, sha.ToUpperInvariant(), size);
    }
}
