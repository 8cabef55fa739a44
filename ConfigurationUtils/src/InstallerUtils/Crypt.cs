using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace InstallerUtils
{
    /// <summary>
    /// Password-based encryption of stored tokens and spooled job files. The key comes from the
    /// password (the tenant id) and a random salt with PBKDF2; the salt and IV lead the output.
    /// </summary>
    public static class Crypt
    {
        private const int SaltSize = 16;
        private const int Iterations = 10000;

        private static Aes NewAes(string password, byte[] salt, out byte[] macKey)
        {
            byte[] keys;
            using (var kdf = new Rfc2898DeriveBytes(password, salt, Iterations, HashAlgorithmName.SHA256))
                keys = kdf.GetBytes(64);
            Aes aes = Aes.Create();
            aes.Key = keys.Take(32).ToArray();
            macKey = keys.Skip(32).ToArray();
            return aes;
        }

        private static byte[] RandomBytes(int size)
        {
            byte[] b = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
                rng.GetBytes(b);
            return b;
        }

        /// <summary>
        /// Base64 of nonSecretPayload, salt, IV, AES-CBC cipher text and an HMAC-SHA256 tag over all of them.
        /// </summary>
        public static string SimpleEncryptWithPassword(string secretMessage, string password, byte[] nonSecretPayload)
        {
            byte[] head = (nonSecretPayload ?? new byte[0]).Concat(RandomBytes(SaltSize)).ToArray();
            byte[] macKey;
            using (Aes aes = NewAes(password, head.Skip(head.Length - SaltSize).ToArray(), out macKey))
            {
                aes.GenerateIV();
                byte[] plain = Encoding.UTF8.GetBytes(secretMessage);
                byte[] body = head.Concat(aes.IV).Concat(aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length)).ToArray();
                using (var hmac = new HMACSHA256(macKey))
                    return Convert.ToBase64String(body.Concat(hmac.ComputeHash(body)).ToArray());
            }
        }

        /// <summary>
        /// The message, or null when the text was not made with this password or was altered.
        /// </summary>
        public static string SimpleDecryptWithPassword(string encryptedMessage, string password, int nonSecretPayloadLength)
        {
            byte[] all = Convert.FromBase64String(encryptedMessage);
            int tagAt = all.Length - 32;
            int ivAt = nonSecretPayloadLength + SaltSize;
            if (tagAt < ivAt + 16)
                return null;
            byte[] macKey;
            using (Aes aes = NewAes(password, all.Skip(nonSecretPayloadLength).Take(SaltSize).ToArray(), out macKey))
            {
                using (var hmac = new HMACSHA256(macKey))
                {
                    byte[] tag = hmac.ComputeHash(all, 0, tagAt);
                    if (!tag.SequenceEqual(all.Skip(tagAt)))
                        return null;
                }
                aes.IV = all.Skip(ivAt).Take(16).ToArray();
                byte[] plain = aes.CreateDecryptor().TransformFinalBlock(all, ivAt + 16, tagAt - ivAt - 16);
                return Encoding.UTF8.GetString(plain);
            }
        }

        /// <summary>
        /// Writes the salt and IV to output and returns a stream that encrypts into it; closing it
        /// writes the last block and closes output.
        /// </summary>
        public static Stream AES_PrepareEncrypt(Stream output, string password)
        {
            byte[] salt = RandomBytes(SaltSize);
            byte[] macKey;
            Aes aes = NewAes(password, salt, out macKey);
            aes.GenerateIV();
            output.Write(salt, 0, salt.Length);
            output.Write(aes.IV, 0, aes.IV.Length);
            return new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write);
        }

        /// <summary>
        /// Reads the salt and IV from input and returns a stream of the clear data.
        /// </summary>
        public static Stream AES_PrepareDecrypt(Stream input, string password)
        {
            byte[] salt = new byte[SaltSize];
            byte[] iv = new byte[16];
            if (input.Read(salt, 0, SaltSize) != SaltSize || input.Read(iv, 0, 16) != 16)
                throw new CryptographicException("The encrypted stream is too short.");
            byte[] macKey;
            Aes aes = NewAes(password, salt, out macKey);
            aes.IV = iv;
            return new CryptoStream(input, aes.CreateDecryptor(), CryptoStreamMode.Read);
        }

        public static void AES_Decrypt(Stream input, Stream output, string password)
        {
            using (Stream clear = AES_PrepareDecrypt(input, password))
                clear.CopyTo(output);
        }
    }
}
