using System;
using System.Security.Cryptography;
using System.Text;

namespace EncryptionFramework
{
    /// <summary>
    /// Verschlüsselt Text mit AES; Schlüssel und Vektor werden aus dem Schlüsseltext gehasht,
    /// damit dieselbe Eingabe überall dasselbe Ergebnis gibt. Ausgabe in Hex ohne '-'.
    /// </summary>
    public class Encryptor
    {
        public string encrypt(string text, string key)
        {
            byte[] keyBytes = Encoding.UTF8.GetBytes(key ?? "");
            using (Aes aes = Aes.Create())
            using (SHA256 sha = SHA256.Create())
            using (MD5 md5 = MD5.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(sha.ComputeHash(keyBytes), md5.ComputeHash(keyBytes)))
            {
                byte[] input = Encoding.UTF8.GetBytes(text);
                byte[] output = encryptor.TransformFinalBlock(input, 0, input.Length);
                return BitConverter.ToString(output).Replace("-", "");
            }
        }
    }
}
