// Pengganti DPAPI Windows (ProtectedData) di sistem lain: AES-GCM dengan kunci milik pengguna ini,
// 32 byte acak di folder profilnya yang hanya bisa dibaca olehnya, dicampur dengan entropi.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser }

internal static class ProtectedData
{
    private static readonly string BerkasKunci =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dpapi-pengganti.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var hasil = new byte[12 + 16 + userData.Length];
        RandomNumberGenerator.Fill(hasil.AsSpan(0, 12));
        using var aes = new AesGcm(Kunci(optionalEntropy), 16);
        aes.Encrypt(hasil.AsSpan(0, 12), userData, hasil.AsSpan(28), hasil.AsSpan(12, 16));
        return hasil;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("Data terlindung tidak sah.");
        var data = new byte[encryptedData.Length - 28];
        using var aes = new AesGcm(Kunci(optionalEntropy), 16);
        aes.Decrypt(encryptedData.AsSpan(0, 12), encryptedData.AsSpan(28), encryptedData.AsSpan(12, 16), data);
        return data;
    }

    /// <summary>Kunci pengguna (dibuat sekali) dicampur entropi lewat HMAC-SHA256.</summary>
    private static byte[] Kunci(byte[]? entropi)
    {
        if (!File.Exists(BerkasKunci))
        {
            // Ditulis utuh ke berkas sementara lalu dipindah, supaya proses lain tak membaca kunci setengah jadi.
            var tmp = $"{BerkasKunci}.{Guid.NewGuid():N}";
            using (var fs = new FileStream(tmp, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write,
                       UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                fs.Write(RandomNumberGenerator.GetBytes(32));
            try { File.Move(tmp, BerkasKunci); } catch (IOException) { File.Delete(tmp); }
        }
        return HMACSHA256.HashData(File.ReadAllBytes(BerkasKunci), entropi ?? []);
    }
}
