/*
 * Tests the AES helper, the named-pipe controller's copy handling and the key manager against
 * their real code. The encryption tests share one cipher text made once from a fixed password, and
 * each test decrypts either that text or a byte-altered copy of it. The copy test reaches private
 * static members through reflection, points the log at a temp file and checks what the handler
 * wrote there.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading.Tasks;
using VSS_Service;
using Xunit;

namespace BackEnd.Tests
{
    public class VssServiceTests
    {
        /// <summary>
        /// Lazy makes the encryption run once, on first use, and every test then reads the same
        /// Base64 string.
        /// </summary>
        private static readonly Lazy<string> _cipher = new Lazy<string>(() => AesEncrypt.Encrypt("pass", "secret text"));

        [Fact]
        public void AesEncrypt_round_trip()
        {
            Assert.Equal("secret text", AesEncrypt.Decrypt("pass", _cipher.Value));
        }

        [Theory]
        [InlineData("wrong password")]
        [InlineData("tampered text")]
        [InlineData("too short")]
        public void AesEncrypt_Decrypt_refuses(string kind)
        {
            // FromBase64String returns a new array on each call, so flipping a byte below leaves
            // the shared cipher text untouched.
            byte[] all = Convert.FromBase64String(_cipher.Value);
            if (kind == "wrong password")
                Assert.Throws<CryptographicException>(() => AesEncrypt.Decrypt("other", _cipher.Value));
            else if (kind == "tampered text")
            {
                all[40] ^= 1;   // a byte of the ciphertext, after salt and IV
                var ex = Assert.Throws<CryptographicException>(() => AesEncrypt.Decrypt("pass", Convert.ToBase64String(all)));
                Assert.Equal("HMAC validation failed", ex.Message);
            }
            else
                Assert.Throws<ArgumentException>(() => AesEncrypt.Decrypt("pass", Convert.ToBase64String(new byte[63])));
        }

        [Fact]
        public async Task Copy_request_that_makes_no_shadow_copy_is_not_logged_as_copied()
        {
            Type controller = typeof(ABP_VSS_Service.NamePipe.NamePipeController);
            string log = Path.GetTempFileName(), source = Path.GetTempFileName();
            // The field is static, so the redirected log path stays set for any later code in the
            // same process.
            controller.GetField("_logPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, log);
            string data = Newtonsoft.Json.JsonConvert.SerializeObject(new { SourcePath = source, DestinationPath = source + ".copy" });
            string request = Newtonsoft.Json.JsonConvert.SerializeObject(new { Command = "DALTANIA_VSS_COPY_REQUEST", DataJson = data });

            // a path with no drive letter (as here) gets no shadow copy
            await (Task)controller.GetMethod("ProcessClientMessage", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { request });

            string text = File.ReadAllText(log);
            Assert.Contains("Failed to create shadow copy.", text);
            Assert.DoesNotContain("Successfully copied", text);
        }

        [Fact]
        public void SecureKeyManager_creates_reads_back_and_deletes_the_key()
        {
            SecureKeyManager.CreateAndSaveKey();
            byte[] key = SecureKeyManager.ReadKey();
            Assert.Equal(32, key.Length);
            // A second read must return the same 32 bytes, so the key is persisted, not
            // regenerated per read.
            Assert.Equal(key, SecureKeyManager.ReadKey());

            // After DeleteKey, ReadKey is expected to return null rather than throw.
            SecureKeyManager.DeleteKey();
            Assert.Null(SecureKeyManager.ReadKey());
        }
    }
}
