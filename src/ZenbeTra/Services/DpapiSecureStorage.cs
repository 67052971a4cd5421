/*
 * Keeps small per-user secrets on disk, one DPAPI-encrypted file per key under the secure storage
 * directory; the same key maps to the same file for save, read and delete.
 */
using System.Security.Cryptography;
using System.Text;
namespace ZenbeTra.Services;
public sealed class DpapiSecureStorage : ISecureStorage
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CydevikAICodexHelper-v1");
    /// <summary>
    /// Writes the ciphertext to a .tmp sibling and then moves it over the target, so the real file
    /// is replaced only after all encrypted bytes are written.
    /// </summary>
    public async Task SaveAsync(string key, string value, CancellationToken cancellationToken = default) { if (string.IsNullOrWhiteSpace(value)) throw new ArgumentException("安全信息不能为空。", nameof(value)); Directory.CreateDirectory(AppPaths.SecureStorageDirectory); var path = GetPath(key); var temp = path + ".tmp"; var encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser); await File.WriteAllBytesAsync(temp, encrypted, cancellationToken); File.Move(temp, path, true); }
    public async Task<string?> GetAsync(string key, CancellationToken cancellationToken = default) { var path = GetPath(key); if (!File.Exists(path)) return null; byte[] bytes; bytes = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, cancellationToken), Entropy, DataProtectionScope.CurrentUser); return Encoding.UTF8.GetString(bytes); }
    public Task DeleteAsync(string key, CancellationToken cancellationToken = default) { var path = GetPath(key); if (File.Exists(path)) File.Delete(path); return Task.CompletedTask; }
    /// <summary>
    /// Hashing gives fixed-length hex file names, whatever characters the key holds.
    /// </summary>
    private static string GetPath(string key) { var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key)); return Path.Combine(AppPaths.SecureStorageDirectory, Convert.ToHexString(hash) + ".bin"); }
}
