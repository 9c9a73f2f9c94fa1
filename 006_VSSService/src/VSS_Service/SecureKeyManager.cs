/*
 * Keeps a random 32-byte key in a file protected with DPAPI for the local machine and removes it
 * on request. It also provides password-based string encryption with AES-256-CBC authenticated by
 * HMAC-SHA256. Both per-message keys come from the password and a random salt, and Decrypt checks
 * the HMAC before it decrypts.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace VSS_Service
{

    public class SecureKeyManager
    {
        /// <summary>
        /// Shared by install and uninstall, so the key always lives in one fixed folder under
        /// common application data.
        /// </summary>
        private static readonly string KeyDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALTANIA/Backup Plan");
        private static readonly string KeyPath = Path.Combine(KeyDir, "key.bin");



        /// <summary>
        /// Generates a new key and overwrites any existing key file with it.
        /// </summary>
        public static void CreateAndSaveKey()
        {
            Directory.CreateDirectory(KeyDir);

            byte[] key = new byte[32];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(key);
            // LocalMachine scope lets any process on this machine unprotect the file, but not a
            // process on another machine.
            File.WriteAllBytes(KeyPath, ProtectedData.Protect(key, null, DataProtectionScope.LocalMachine));
        }

        /// <summary>
        /// Returns null when no key file exists; a file that can't be unprotected throws
        /// CryptographicException.
        /// </summary>
        public static byte[] ReadKey()
        {
            if (!File.Exists(KeyPath))
                return null;

            byte[] encrypted = File.ReadAllBytes(KeyPath);
            return ProtectedData.Unprotect(encrypted, null, DataProtectionScope.LocalMachine);
        }

        /// <summary>
        /// Zeroes the file's bytes before deleting it, then removes the folder non-recursively, so
        /// any other file left there makes that step throw. Errors are printed, not rethrown.
        /// </summary>
        public static void DeleteKey()
        {
            if (Directory.Exists(KeyDir))
            {
                try
                {
                    string file = Path.Combine(KeyDir, "key.bin");

                    if (File.Exists(file))
                    {
                        // 覆寫資料
                        FileInfo fi = new FileInfo(file);
                        using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Write))
                        {
                            byte[] zeroData = new byte[fi.Length];
                            fs.Write(zeroData, 0, zeroData.Length);
                            fs.Flush();
                        }

                        // 刪除檔案
                        File.Delete(file);
                    }

                    // 刪除資料夾
                    Directory.Delete(KeyDir, false);

                    Console.WriteLine("Key file and folder securely deleted.");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("DeleteKey failed: " + ex.Message);
                }
            }
            else
            {
                Console.WriteLine("No key folder found to delete.");
            }
        }
    }

    /// <summary>
    /// Output layout is salt(16) ‖ IV(16) ‖ ciphertext ‖ HMAC(32), Base64-encoded.
    /// </summary>
    public class AesEncrypt
    {
        // sizes
        private const int KeyBytes = 32;  // AES-256
        private const int HmacKeyBytes = 32; // HMAC-SHA256
        private const int SaltSize = 16;
        private const int IvSize = 16;
        /// <summary>
        /// PBKDF2 iteration count. Encrypt and Decrypt must use the same value, or HMAC validation
        /// fails.
        /// </summary>
        private const int Pbkdf2Iter = 120000;

        /// <summary>
        /// Encrypt plainText with password. Returns Base64(salt||iv||ciphertext||hmac).
        /// </summary>
        public static string Encrypt(string password, string plainText)
        {
            if (password == null) throw new ArgumentNullException("password");
            if (plainText == null) throw new ArgumentNullException("plainText");

            // 1) salt
            byte[] salt = new byte[SaltSize];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(salt);

            // 2) derive keys (enc + hmac) using PBKDF2 -> 64 bytes
            byte[] derived;
            using (var derive = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iter, HashAlgorithmName.SHA256))
            {
                // The first 32 bytes become the AES key and the next 32 the HMAC key.
                derived = derive.GetBytes(KeyBytes + HmacKeyBytes); // 64 bytes
            }

            byte[] encKey = new byte[KeyBytes];
            byte[] hmacKey = new byte[HmacKeyBytes];
            Buffer.BlockCopy(derived, 0, encKey, 0, KeyBytes);
            Buffer.BlockCopy(derived, KeyBytes, hmacKey, 0, HmacKeyBytes);

            // 3) IV
            byte[] iv = new byte[IvSize];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(iv);

            // 4) AES encrypt
            byte[] cipherBytes;
            // PKCS7 padding makes the ciphertext length a multiple of 16.
            using (var aes = new AesCryptoServiceProvider { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var enc = aes.CreateEncryptor(encKey, iv))
            using (var ms = new MemoryStream())
            using (var cs = new CryptoStream(ms, enc, CryptoStreamMode.Write))
            using (var sw = new StreamWriter(cs, Encoding.UTF8))
            {
                sw.Write(plainText);
                sw.Flush();
                cs.FlushFinalBlock();
                cipherBytes = ms.ToArray();
            }

            // 5) build output (salt||iv||ciphertext)
            byte[] main = new byte[SaltSize + IvSize + cipherBytes.Length];
            Buffer.BlockCopy(salt, 0, main, 0, SaltSize);
            Buffer.BlockCopy(iv, 0, main, SaltSize, IvSize);
            Buffer.BlockCopy(cipherBytes, 0, main, SaltSize + IvSize, cipherBytes.Length);

            // 6) compute HMAC over main
            byte[] hmac;
            // The MAC covers salt, IV and ciphertext together, so changing any of them makes
            // Decrypt fail.
            using (var h = new HMACSHA256(hmacKey))
                hmac = h.ComputeHash(main);

            // 7) final => main||hmac
            byte[] outBytes = new byte[main.Length + hmac.Length];
            Buffer.BlockCopy(main, 0, outBytes, 0, main.Length);
            Buffer.BlockCopy(hmac, 0, outBytes, main.Length, hmac.Length);

            // For example, 48 ciphertext bytes give 16+16+48+32 = 112 bytes, which is 152 Base64
            // characters.
            return Convert.ToBase64String(outBytes);
        }

        /// <summary>
        /// Decrypt Base64 input produced by Encrypt().
        /// </summary>
        public static string Decrypt(string password, string base64Input)
        {
            if (password == null) throw new ArgumentNullException("password");
            if (base64Input == null) throw new ArgumentNullException("base64Input");

            // Invalid Base64 throws FormatException here.
            byte[] all = Convert.FromBase64String(base64Input);
            // minimum length = salt + iv + hmac(32) (cipherbytes >= 0)
            if (all.Length < (32 + SaltSize + IvSize + 0))
                throw new ArgumentException("Invalid input");

            // 1) split
            int mainLen = all.Length - 32; // mainLen = salt + iv + cipher
            // The last 32 bytes are the HMAC; everything before them is the authenticated part.
            byte[] main = new byte[mainLen];
            Buffer.BlockCopy(all, 0, main, 0, mainLen);
            byte[] hmac = new byte[32];
            Buffer.BlockCopy(all, mainLen, hmac, 0, 32);

            // 2) extract salt & iv (fixed position)
            byte[] salt = new byte[SaltSize];
            Buffer.BlockCopy(main, 0, salt, 0, SaltSize);
            byte[] iv = new byte[IvSize];
            Buffer.BlockCopy(main, SaltSize, iv, 0, IvSize);

            // 3) cipher
            int cipherLen = main.Length - SaltSize - IvSize;
            byte[] cipherBytes = new byte[cipherLen];
            Buffer.BlockCopy(main, SaltSize + IvSize, cipherBytes, 0, cipherLen);

            // 4) derive keys
            byte[] derived;
            // Re-derives both keys from the stored salt exactly as Encrypt did.
            using (var derive = new Rfc2898DeriveBytes(password, salt, Pbkdf2Iter, HashAlgorithmName.SHA256))
            {
                derived = derive.GetBytes(KeyBytes + HmacKeyBytes);
            }
            byte[] encKey = new byte[KeyBytes];
            byte[] hmacKey = new byte[HmacKeyBytes];
            Buffer.BlockCopy(derived, 0, encKey, 0, KeyBytes);
            Buffer.BlockCopy(derived, KeyBytes, hmacKey, 0, HmacKeyBytes);

            // 5) verify HMAC (constant-time)
            byte[] computed;
            using (var h = new HMACSHA256(hmacKey))
                computed = h.ComputeHash(main);

            // A wrong password or altered input fails here, before any decryption happens.
            if (!FixedTimeEquals(computed, hmac))
                throw new CryptographicException("HMAC validation failed");

            // 6) AES decrypt
            using (var aes = new AesCryptoServiceProvider { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var dec = aes.CreateDecryptor(encKey, iv))
            using (var ms = new MemoryStream(cipherBytes))
            using (var cs = new CryptoStream(ms, dec, CryptoStreamMode.Read))
            using (var sr = new StreamReader(cs, Encoding.UTF8))
            {
                return sr.ReadToEnd();
            }
        }

        // constant-time compare
        private static bool FixedTimeEquals(byte[] a, byte[] b)
        {
            // Mismatched lengths return early. Equal lengths are always compared in full by OR-ing
            // XOR differences, so timing doesn't show where the first difference lies.
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
                diff |= (a[i] ^ b[i]);
            return diff == 0;
        }
    }
}
