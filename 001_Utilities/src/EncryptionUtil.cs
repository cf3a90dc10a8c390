/*
 * Protects strings, byte arrays and streams with AES-128 in CBC mode with PKCS7 padding, and
 * hashes passwords with salted PBKDF2 (Rfc2898DeriveBytes, 1000 iterations). Password-based
 * methods derive a 16-byte key from a random 8-byte salt and put that salt in front of their
 * output, so the matching decrypt or compare call can rebuild the same key. Key-based byte and
 * string methods prepend only the random 16-byte IV, while the stream pair writes a salt and IV
 * header. Every AES object is set up through ConfigureAes, and each Encrypt overload must be
 * paired with the Decrypt overload that reads its layout.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace Utilities
{
    public static class EncryptionUtil
    {
        #region fields

        // basic parameters
        /// <summary>
        /// how long is the key and the block (Advanced Encryption Standard with key length 128 bits (16 bytes)).
        /// </summary>
        public const int BLOCK_LEN_BITS = BLOCK_LEN * 8;
        /// <summary>
        /// how many bytes form the salt
        /// </summary>
        public const int SALT_LEN = 8;
        /// <summary>
        /// Bytes per AES block; also the IV length and the number of bytes taken from PBKDF2 for
        /// both keys and password hashes.
        /// </summary>
        public const int BLOCK_LEN = 16;
        /// <summary>
        /// how many bytes form the key (16*8 = 128 bit key length)
        /// </summary>
        private const int KEY_LEN = BLOCK_LEN;
        private const int IV_LEN = BLOCK_LEN;
        /// <summary>
        /// how many iterations are used to derive the key from the password
        /// </summary>
        private const int N_ITERATIONS = 1000;
        /// <summary>
        /// mode of operation
        /// </summary>

        private const CipherMode CIPHER_MODE = CipherMode.CBC;
        /// <summary>
        /// determine how to pad the last block
        /// </summary>
        private const PaddingMode PADDING_MODE = PaddingMode.PKCS7;
        #endregion

        #region methods

        /// <summary>
        /// Hashes the password with a random salt of SALT_LEN bytes. Result is the BASE64 encoded salt followed by the hash.
        /// </summary>
        /// <param name="password"></param>
        /// <returns></returns>
        public static string HashPassword(this string password)
        {
            byte[] passwordBytes = encoding.GetBytes(password);
            byte[] salt = new byte[SALT_LEN];
            byte[] hashWSalt;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }

            // The 16-byte derived value is the hash; with the 8-byte salt the stored form is 24
            // bytes, which Base64 encodes to 32 characters.
            Byte[] hash = new Rfc2898DeriveBytes(passwordBytes, salt, N_ITERATIONS).GetBytes(BLOCK_LEN);

            hashWSalt = new byte[hash.Length + salt.Length];
            // Salt goes first because CompareToHash reads the first SALT_LEN bytes back as the
            // salt.
            salt.CopyTo(hashWSalt, 0);
            hash.CopyTo(hashWSalt, salt.Length);

            return System.Convert.ToBase64String(hashWSalt);
        }

        public static bool CompareToHash(this string password, string hashAndSaltString)
        {
            byte[] passwordBytes = encoding.GetBytes(password);
            // Throws FormatException when the stored string is not valid Base64.
            byte[] hashWSaltBytes = System.Convert.FromBase64String(hashAndSaltString);
            byte[] salt = new byte[SALT_LEN];
            // A stored value shorter than SALT_LEN bytes makes Array.Copy throw.
            Array.Copy(hashWSaltBytes, salt, salt.Length);

            Byte[] hash = new Rfc2898DeriveBytes(passwordBytes, salt, N_ITERATIONS).GetBytes(BLOCK_LEN);

            Byte[] hashWSalt = new byte[hash.Length + salt.Length];
            salt.CopyTo(hashWSalt, 0);
            hash.CopyTo(hashWSalt, salt.Length);

            // Compares Base64 text rather than bytes, so the stored string must be exactly what
            // HashPassword produced; it matches only if the password yields the same hash under
            // the recovered salt.
            return System.Convert.ToBase64String(hashWSalt) == hashAndSaltString;
        }

        public static string Decrypt(this string encryptedTextWSaltIvBase64, string password)
        {
            byte[] passwordBytes = encoding.GetBytes(password);
            // Expects the layout written by Encrypt(string, string): salt (8 bytes), IV (16
            // bytes), then ciphertext.
            byte[] encyptedWSaltIvBytes = System.Convert.FromBase64String(encryptedTextWSaltIvBase64);
            byte[] salt = new byte[SALT_LEN];
            byte[] iv = new byte[IV_LEN];
            // Decoded input shorter than 24 bytes gives a negative array length here and throws.
            byte[] encrypted = new byte[encyptedWSaltIvBytes.Length - SALT_LEN - IV_LEN];

            Array.Copy(encyptedWSaltIvBytes, 0, salt, 0, salt.Length);
            Array.Copy(encyptedWSaltIvBytes, salt.Length, iv, 0, iv.Length);
            Array.Copy(encyptedWSaltIvBytes, salt.Length + iv.Length, encrypted, 0, encrypted.Length);

            // The same password, salt and iteration count give the same key that Encrypt derived;
            // a wrong password gives a different key, so decryption then throws or returns wrong
            // text.
            Byte[] key = new Rfc2898DeriveBytes(passwordBytes, salt, N_ITERATIONS).GetBytes(BLOCK_LEN);

            return Decrypt(encrypted, key, iv);
        }

        public static string Encrypt(this string plainText, string password)
        {
            byte[] passwordBytes = encoding.GetBytes(password);
            byte[] salt = new byte[SALT_LEN];
            byte[] iv = new byte[BLOCK_LEN];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
                random.GetBytes(iv);
            }

            // A fresh salt and IV on each call make two encryptions of the same text differ.
            Byte[] key = new Rfc2898DeriveBytes(passwordBytes, salt, N_ITERATIONS).GetBytes(BLOCK_LEN);

            Byte[] encrypted = plainText.Encrypt(key, iv);

            // Example: "hello" is 5 UTF-8 bytes, padded to one 16-byte block, so the result is 8 +
            // 16 + 16 = 40 bytes, or 56 Base64 characters.
            Byte[] result = new Byte[encrypted.Length + salt.Length + iv.Length];
            salt.CopyTo(result, 0);
            iv.CopyTo(result, salt.Length);
            encrypted.CopyTo(result, salt.Length + iv.Length);

            return System.Convert.ToBase64String(result);
        }

        public static async Task Encrypt(this Stream decrypted, Stream encrypted, byte[] key)
        {
            // The salt plays no part in the key, which is supplied; it is written so the header
            // has the 24-byte shape that Decrypt(Stream, Stream, byte[]) reads past.
            byte[] salt = new byte[SALT_LEN];
            byte[] iv = new byte[BLOCK_LEN];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
                random.GetBytes(iv);
            }

            await encrypted.WriteAsync(salt, 0, salt.Length);
            await encrypted.WriteAsync(iv, 0, iv.Length);

            using (Aes aes = Aes.Create())
            {

                ConfigureAes(aes, key, iv);

                // Ciphertext is written at the current position of encrypted, right after the
                // header.
                CryptoStream cs = new CryptoStream(encrypted, aes.CreateEncryptor(), CryptoStreamMode.Write);
                await decrypted.CopyToAsync(cs);
                // FlushFinalBlock writes the last, padded block; without it the tail of the data
                // would be missing from encrypted.
                cs.FlushFinalBlock();
            }
        }

        public static async Task Decrypt(this Stream encrypted, Stream decrypted, byte[] key)
        {
            byte[] salt = new byte[SALT_LEN];
            byte[] iv = new byte[BLOCK_LEN];
            // Uses Length and Position, so encrypted must be seekable; the ciphertext is
            // everything after the 24-byte header and is read wholly into memory.
            byte[] encryptedBytes = new byte[encrypted.Length - encrypted.Position - SALT_LEN - BLOCK_LEN];

            await ReadFully(encrypted, salt);
            await ReadFully(encrypted, iv);
            await ReadFully(encrypted, encryptedBytes);

            // AES decryption
            using (Aes aes = Aes.Create())
            {

                ConfigureAes(aes, key, iv);
                byte[] bytes;
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // TransformFinalBlock decrypts and strips the PKCS7 padding in one call; a
                    // wrong key or damaged data can make it throw CryptographicException.
                    bytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
                }
                await decrypted.WriteAsync(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// Encrypt a string using AES algorithm, with known key, iv.
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="key"></param>
        /// <param name="iv"></param>
        /// <returns></returns>
        public static byte[] Encrypt(this string plainText, byte[] key, byte[] iv)
        {
            // UTF-8 bytes, so non-ASCII characters take more than one byte before padding.
            byte[] textBytes = encoding.GetBytes(plainText);
            using (Aes aes = Aes.Create())
            {
                ConfigureAes(aes, key, iv);

                //encrypt
                using (MemoryStream ms = new MemoryStream())
                {
                    // Disposing this CryptoStream writes the final padded block; ToArray runs
                    // after the using block so that block is included, and MemoryStream allows
                    // ToArray even once closed.
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(textBytes, 0, textBytes.Length);
                    }
                    return ms.ToArray();
                }
            }
        }

        public static byte[] Encrypt(this byte[] textBytes, byte[] key)
        {
            // Same output layout as Encrypt(string, byte[]): the random IV first, then the
            // ciphertext, which Decrypt(byte[], byte[]) splits apart.
            byte[] iv = new byte[BLOCK_LEN];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }

            // AES encryption
            byte[] encryptedBytes;
            using (Aes aes = Aes.Create())
            {
                ConfigureAes(aes, key, iv);
                //encrypt
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(textBytes, 0, textBytes.Length);
                    }
                    encryptedBytes = ms.ToArray();
                }
            }


            byte[] encryptedWithIv = new byte[encryptedBytes.Length + iv.Length];
            iv.CopyTo(encryptedWithIv, 0);
            encryptedBytes.CopyTo(encryptedWithIv, iv.Length);
            return encryptedWithIv;
        }

        public static string Decrypt(this byte[] encryptedBytes, byte[] key, byte[] iv)
        {
            byte[] textBytes = null;

            // AES decryption
            using (Aes aes = Aes.Create())
            {
                ConfigureAes(aes, key, iv);
                //decrypt
                using (MemoryStream ms = new MemoryStream())
                {
                    // A decryptor in write mode: plaintext collects in ms, and the padding is
                    // checked and removed when the CryptoStream is disposed.
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                    }
                    textBytes = ms.ToArray();
                }
            }
            // Decodes as UTF-8, matching the encoding used when encrypting.
            return encoding.GetString(textBytes);
        }

        public static string Decrypt(this byte[] encryptedWithIv, byte[] key)
        {
            byte[] iv = new byte[BLOCK_LEN];
            // The first 16 bytes are taken as the IV; input shorter than that gives a negative
            // length and throws.
            byte[] encryptedBytes = new byte[encryptedWithIv.Length - BLOCK_LEN];
            Array.Copy(encryptedWithIv, 0, iv, 0, iv.Length);
            Array.Copy(encryptedWithIv, iv.Length, encryptedBytes, 0, encryptedBytes.Length);
            return Decrypt(encryptedBytes, key, iv);
        }

        /// <summary>
        /// Encrypt a string using AES algorithm, with known key. Initialization vector (iv) is generated randomly and prepended
        /// to the result.
        /// </summary>
        /// <param name="plainText"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        public static byte[] Encrypt(this string plainText, byte[] key)
        {
            byte[] iv = new byte[BLOCK_LEN];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(iv);
            }

            // The output is the IV followed by the ciphertext, the layout Decrypt(byte[], byte[])
            // expects.
            Byte[] encypted = plainText.Encrypt(key, iv);

            Byte[] encryptedWithIv = new Byte[encypted.Length + iv.Length];
            iv.CopyTo(encryptedWithIv, 0);
            encypted.CopyTo(encryptedWithIv, iv.Length);

            return encryptedWithIv;
        }

        // a read may return fewer bytes than asked for
        private static async Task ReadFully(Stream stream, byte[] buffer)
        {
            // Loops until the buffer is full; a zero-byte read means the stream ended early,
            // reported as EndOfStreamException instead of leaving part of the buffer zeroed.
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                n = await stream.ReadAsync(buffer, read, buffer.Length - read);
                if (n == 0)
                {
                    throw new EndOfStreamException();
                }
            }
        }

        private static void ConfigureAes(Aes aes, byte[] key, byte[] iv)
        {
            // KeySize and BlockSize are set before Key and IV because changing a size clears any
            // key or IV already set on the object.
            aes.KeySize = BLOCK_LEN_BITS;
            aes.BlockSize = BLOCK_LEN_BITS;
            aes.Mode = CIPHER_MODE;
            aes.Padding = PADDING_MODE;
            aes.Key = key;
            aes.IV = iv;
        }

        /// <summary>
        /// Used for every string-to-byte conversion here, so text encrypted or hashed by one method
        /// is decoded the same way by its counterpart.
        /// </summary>
        private static readonly Encoding encoding = Encoding.UTF8;

        #endregion
    }
}
