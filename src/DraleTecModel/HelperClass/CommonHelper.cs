using System.Security.Cryptography;
using System.Text;

namespace DraleTecModel.HelperClass;

public static class CommonHelper
{
    // The key every encrypted id is made with, so links made by one server open on another.
    private static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("DraleTec.CommonHelper.Encrypt"));

    /// <summary>
    /// Encrypts a value for use in a link: AES with a fresh IV before the cipher text, in
    /// URL-safe Base64. Null stays null.
    /// </summary>
    public static string? Encrypt(string? plainText)
    {
        if (plainText == null)
            return null;

        using var aes = Aes.Create();
        aes.Key = Key;
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String(aes.IV.Concat(cipher).ToArray())
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
