using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VelmeTro.InternetUpdate.RuntimeBase
{
    /// <summary>
    /// The SHA-256 of a file, written as 64 lowercase hex digits as sha256sum prints it.
    /// </summary>
    internal class Hash
    {
        private readonly byte[] value;

        public Hash(string filename)
        {
            using (var stream = File.OpenRead(filename))
            using (var sha256 = SHA256.Create())
            {
                value = sha256.ComputeHash(stream);
            }
        }

        public override string ToString()
        {
            var text = new StringBuilder(value.Length * 2);
            foreach (byte b in value)
            {
                text.Append(b.ToString("x2"));
            }
            return text.ToString();
        }
    }
}
