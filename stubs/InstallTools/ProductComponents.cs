// Stand-ins for the product's COM components Interop.PMLProductInfo (ProductInfo) and Interop.PMLCrypto (IPMLCrypt,
// PMLCryptClass), which can't be had. ProductInfo reads the product's values from the product's registry key; its
// password is kept there as PMLCrypt encrypted it (value Password, ISO-8859-1 text of the bytes, with the CA id in
// value CAId). PMLCrypt encrypts with AES, keyed by the CA and application ids.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Interop.PMLCrypto
{
    public interface IPMLCrypt
    {
        object EncryptData(string caId, string appId, string data);
    }

    public class PMLCryptClass : IPMLCrypt
    {
        private static Aes CreateAes(string caId, string appId)
        {
            var aes = Aes.Create();
            using (var sha = SHA256.Create())
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(caId + "|" + appId));
            return aes;
        }

        /// <summary>The data encrypted: a random IV, then the AES-CBC cipher text of its UTF-8 bytes.</summary>
        public object EncryptData(string caId, string appId, string data)
        {
            using (var aes = CreateAes(caId, appId))
            using (var output = new MemoryStream())
            {
                output.Write(aes.IV, 0, aes.IV.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(data);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        internal static string DecryptData(string caId, string appId, byte[] data)
        {
            using (var aes = CreateAes(caId, appId))
            {
                var iv = new byte[aes.IV.Length];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
            }
        }
    }
}

namespace Interop.PMLProductInfo
{
    public class ProductInfo
    {
        internal const string ProductKey = "Software\\Zallanex Electric\\ION Enterprise\\6.0";

        private static string Read(string name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(ProductKey))
                return key?.GetValue(name)?.ToString() ?? throw new InvalidOperationException("The product has no value " + name);
        }

        public string SetupType => Read("SetupType");

        public string IONMachineName => Read("IONMachineName");

        public string UserId => Read("UserId");

        /// <summary>The product's password, decrypted for the application.</summary>
        public string GetPassword(string appId)
        {
            var encrypted = Encoding.GetEncoding("iso-8859-1").GetBytes(Read("Password"));
            return PMLCrypto.PMLCryptClass.DecryptData(Read("CAId"), appId, encrypted);
        }
    }
}
