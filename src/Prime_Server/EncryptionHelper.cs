using System;
using System.Linq;
using Microsoft.AspNetCore.Cryptography.KeyDerivation;
using System.Security.Cryptography;

namespace Prime_Server

{
    /// <summary>
    /// Hashes are Base64 strings with a 13-byte header that records the PRF, iteration count and
    /// salt length used.
    /// </summary>
    public static class EncryptionHelper
    {
        /// <summary>
        /// Creates a PBKDF2 salted password hash.
        /// </summary>
        /// <param name="password">The password to hash.</param>
        /// <returns>The hashed password with the salt prefixed.</returns>
        public static string HashPassword(string password)
        {
            RandomNumberGenerator rng = RandomNumberGenerator.Create();
            const KeyDerivationPrf Pbkdf2Prf = KeyDerivationPrf.HMACSHA256;
            const int Pbkdf2IterCount = 10000;
            const int Pbkdf2SubkeyLength = 256 / 8; // 256 bits
            const int SaltSize = 128 / 8; // 128 bits

            byte[] salt = new byte[SaltSize];
            rng.GetBytes(salt);
            byte[] subkey = KeyDerivation.Pbkdf2(password, salt, Pbkdf2Prf, Pbkdf2IterCount, Pbkdf2SubkeyLength);

            // Layout: byte 0 is the marker, bytes 1 to 4 the PRF, 5 to 8 the iteration count, 9 to
            // 12 the salt length, then the salt and the subkey. With a 16-byte salt and a 32-byte
            // subkey that is 61 bytes, or 84 Base64 characters.
            byte[] outputBytes = new byte[13 + salt.Length + subkey.Length];
            outputBytes[0] = 0x01; // format marker
            // Header integers are big-endian, so the stored form does not depend on the machine's
            // byte order.
            WriteNetworkByteOrder(outputBytes, 1, (uint)Pbkdf2Prf);
            WriteNetworkByteOrder(outputBytes, 5, Pbkdf2IterCount);
            WriteNetworkByteOrder(outputBytes, 9, SaltSize);
            Buffer.BlockCopy(salt, 0, outputBytes, 13, salt.Length);
            Buffer.BlockCopy(subkey, 0, outputBytes, 13 + SaltSize, subkey.Length);
            return Convert.ToBase64String(outputBytes);
        }

        /// <summary>
        /// Verifies a hashed password.
        /// </summary>
        /// <param name="hashedPassword">The hashed password with its header and salt.</param>
        /// <param name="providedPassword">The provided plain text password.</param>
        public static bool VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            byte[] decodedHashedPassword = Convert.FromBase64String(hashedPassword);

            // Wrong version
            if (decodedHashedPassword[0] != 0x01)
                return false;

            // Read header information
            KeyDerivationPrf prf = (KeyDerivationPrf)ReadNetworkByteOrder(decodedHashedPassword, 1);
            int iterCount = (int)ReadNetworkByteOrder(decodedHashedPassword, 5);
            int saltLength = (int)ReadNetworkByteOrder(decodedHashedPassword, 9);

            // Read the salt: must be >= 128 bits
            if (saltLength < 128 / 8)
            {
                return false;
            }
            byte[] salt = new byte[saltLength];
            System.Buffer.BlockCopy(decodedHashedPassword, 13, salt, 0, salt.Length);

            // Read the subkey (the rest of the payload): must be >= 128 bits
            int subkeyLength = decodedHashedPassword.Length - 13 - salt.Length;
            if (subkeyLength < 128 / 8)
            {
                return false;
            }
            byte[] expectedSubkey = new byte[subkeyLength];
            System.Buffer.BlockCopy(decodedHashedPassword, 13 + salt.Length, expectedSubkey, 0, expectedSubkey.Length);

            // Hash the incoming password and verify it
            byte[] actualSubkey = KeyDerivation.Pbkdf2(providedPassword, salt, prf, iterCount, subkeyLength);
            return actualSubkey.SequenceEqual(expectedSubkey);
        }

        private static void WriteNetworkByteOrder(byte[] buffer, int offset, uint value) {
            buffer[offset + 0] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)(value >> 0);
        }

        /// <summary>
        /// This is the inverse of WriteNetworkByteOrder: four big-endian bytes starting at offset.
        /// </summary>
        private static uint ReadNetworkByteOrder(byte[] buffer, int offset)
        {
            return ((uint)(buffer[offset + 0]) << 24)
                | ((uint)(buffer[offset + 1]) << 16)
                | ((uint)(buffer[offset + 2]) << 8)
                | ((uint)(buffer[offset + 3]));
        }
    }
}
