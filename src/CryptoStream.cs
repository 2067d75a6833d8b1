/*
 * Writes text lines through an AES encryptor into a file and reads such a file back line by line
 * through the matching decryptor, so the reader needs the same key and IV as the writer. The
 * reader decrypts the whole file in its constructor and then serves lines from memory, so a wrong
 * key or a damaged file fails when the reader is built, not in ReadLine.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using ReaderInterface;

namespace CryptoStream_NS
{
    /// <summary>
    /// Schreibt Textzeilen AES-verschlüsselt in eine Datei.
    /// </summary>
    public class CryptoWriter
    {
        private readonly StreamWriter writer;

        public CryptoWriter(byte[] key, byte[] iv, string path)
        {
            Aes aes = Aes.Create();
            FileStream file = new FileStream(path, FileMode.Create, FileAccess.Write);
            // The UTF-8 encoding writes no byte order mark.
            writer = new StreamWriter(new CryptoStream(file, aes.CreateEncryptor(key, iv), CryptoStreamMode.Write), new UTF8Encoding(false));
        }

        public void WriteLine(string line)
        {
            writer.WriteLine(line);
        }

        /// <summary>
        /// Pushes text into the CryptoStream but does not write the final padded block; only Close
        /// completes the file.
        /// </summary>
        public void Flush()
        {
            writer.Flush();
        }

        public void Close()
        {
            writer.Close();
        }
    }

    /// <summary>
    /// Liest eine mit dem CryptoWriter geschriebene Datei; eine andere Datei wirft beim Öffnen.
    /// </summary>
    public class CryptoReader : AReader
    {
        private readonly StringReader reader;

        public CryptoReader(byte[] key, byte[] iv, string path)
        {
            Aes aes = Aes.Create();
            // Strict UTF-8 makes invalid decrypted bytes throw instead of turning into replacement
            // characters.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read))
            using (StreamReader decrypted = new StreamReader(new CryptoStream(file, aes.CreateDecryptor(key, iv), CryptoStreamMode.Read), new UTF8Encoding(false, true)))
            {
                reader = new StringReader(decrypted.ReadToEnd());
            }
        }

        public override string ReadLine()
        {
            return reader.ReadLine();
        }

        public override void Close()
        {
            reader.Close();
        }
    }
}
