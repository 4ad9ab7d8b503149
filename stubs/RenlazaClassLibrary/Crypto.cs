// Stand-in for RenlazaClassLibrary.Encryption.Crypto (the maker's utility library): symmetric encryption as Base64 text.
namespace RenlazaClassLibrary.Encryption
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    public class Crypto
    {
        /// <summary>
        /// The code uses the default provider only.
        /// </summary>
        public enum SymmProvEnum
        {
            DES
        }

        private const string Secret = "AFS-Crypto-Key";
        private readonly SymmetricAlgorithm algorithm;

        public Crypto(SymmProvEnum provider)
        {
            algorithm = DES.Create();
            Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(Secret, Encoding.ASCII.GetBytes(provider.ToString().PadRight(8, '0')), 1000);
            algorithm.Key = derive.GetBytes(algorithm.KeySize / 8);
            algorithm.IV = derive.GetBytes(algorithm.BlockSize / 8);
        }

        public string Encrypting(string source)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            byte[] data = Encoding.UTF8.GetBytes(source);
            using (ICryptoTransform transform = algorithm.CreateEncryptor())
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
        }

        public string Decrypting(string source)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;
            byte[] data = Convert.FromBase64String(source);
            using (ICryptoTransform transform = algorithm.CreateDecryptor())
                return Encoding.UTF8.GetString(transform.TransformFinalBlock(data, 0, data.Length));
        }
    }
}
