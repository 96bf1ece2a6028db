using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.VantageService.Utilities.CryptographyUtil
{
    /// <summary>
    /// Splits the payload into RSA blocks encrypted with PKCS#1 v1.5 padding; there is no symmetric
    /// session key.
    /// </summary>
    public class RsaHelper
    {
        /// <summary>
        /// Encrypt the input string with public key.
        /// We do not impelement session key encryption, because the Request payload is small enough.
        /// The Response payload is relatively large, but no need to performance so much.
        /// </summary>
        /// <param name="content">Plain text to encrypt.</param>
        /// <param name="pubKey">XML RSA public key from RsaKeyGen.GenerateKey()</param>
        /// <param name="keySize">1024, 2048, 3072 | NOTE:1024 bit support MAY be phased out in the future.</param>
        /// <returns>Base64 string as the encryption result.</returns>
        public static string Encrypt(string content, string pubKey, int keySize = 3072)
        {
            // A null or empty key or content returns an empty string instead of throwing.
            if (string.IsNullOrEmpty(pubKey) || string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            using var rsa = new RSACryptoServiceProvider(keySize);
            // The keySize passed in must match the modulus size of the imported key, because the
            // block sizes below are worked out from it.
            rsa.FromXmlString(pubKey);

            // RSA maximum length: encrypted_key_size - 11
            var maxBlockSize = keySize / 8 - 11;

            // PKCS#1 v1.5 padding takes 11 bytes. Example: keySize 3072 gives 384 - 11 = 373
            // plaintext bytes per block.
            byte[] data = Encoding.UTF8.GetBytes(content);

            if (data.Length <= maxBlockSize)
            {
                return Convert.ToBase64String(rsa.Encrypt(data, false));
            }

            using MemoryStream msInput = new (data);
            using MemoryStream msOutput = new ();
            byte[] blockContent = new byte[maxBlockSize];

            // Each chunk becomes one ciphertext block of keySize/8 bytes, and the blocks are
            // simply joined; Decrypt relies on that fixed size.
            var blockSize = msInput.Read(blockContent, 0, maxBlockSize);

            // Put the data into block content, make it maximum length keySize/8-11.
            while (blockSize > 0)
            {
                byte[] blockBytes = new byte[blockSize];
                Array.Copy(blockContent, 0, blockBytes, 0, blockSize);
                byte[] encryptedBlockBytes = rsa.Encrypt(blockBytes, false);
                msOutput.Write(encryptedBlockBytes, 0, encryptedBlockBytes.Length);
                blockSize = msInput.Read(blockContent, 0, maxBlockSize);
            }

            return Convert.ToBase64String(msOutput.ToArray());
        }

        /// <summary>
        /// Decrypt the base64 string, with your private key.
        /// </summary>
        /// <param name="content">base64 string to decrypt</param>
        /// <param name="privateKey">XML RSA private key from RsaKeyGen.GenerateKey()</param>
        /// <param name="keySize">1024, 2048, 3072</param>
        /// <returns>Decrypt result.</returns>
        public static string Decrypt(string content, string privateKey, int keySize = 3072)
        {
            if (string.IsNullOrEmpty(privateKey) || string.IsNullOrEmpty(content))
            {
                return string.Empty;
            }

            using var rsa = new RSACryptoServiceProvider(keySize);
            rsa.FromXmlString(privateKey);

            byte[] encryptedBytes = Convert.FromBase64String(content);

            // Each ciphertext block is exactly keySize/8 bytes. Example: 384 bytes for a 3072-bit
            // key.
            var maxBlockSize = keySize / 8;

            if (encryptedBytes.Length <= maxBlockSize)
            {
                return Encoding.UTF8.GetString(rsa.Decrypt(encryptedBytes, false));
            }

            using MemoryStream msInput = new (encryptedBytes);
            using MemoryStream msOutput = new ();
            byte[] blockContent = new byte[maxBlockSize];

            // A partial final read would not be a valid block, so the input must be a whole number
            // of blocks.
            var blockSize = msInput.Read(blockContent, 0, maxBlockSize);

            while (blockSize > 0)
            {
                byte[] blockBytes = new byte[blockSize];
                Array.Copy(blockContent, 0, blockBytes, 0, blockSize);

                byte[] encryptedBlockBytes = rsa.Decrypt(blockBytes, false);
                msOutput.Write(encryptedBlockBytes, 0, encryptedBlockBytes.Length);
                blockSize = msInput.Read(blockContent, 0, maxBlockSize);
            }

            return Encoding.UTF8.GetString(msOutput.ToArray());
        }
    }
}
