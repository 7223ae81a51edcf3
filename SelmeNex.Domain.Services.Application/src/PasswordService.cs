/*
 * Hashes passwords with PBKDF2 over a fresh random salt, and checks a password against a stored
 * string in either that salted format or an older unsalted MD5 Base64 format. GetHash and Validate
 * both run the password, wrapped in underscores, through the same derivation so the two sides
 * agree. Validate picks the format from the stored string's prefix.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using SelmeNex.Domain.Interfaces;

namespace SelmeNex.Domain.Services.Application
{
    public class PasswordService : IPasswordService
    {
        private const string HashPrefix = "pbkdf2$";
        private const int SaltSize = 16;
        private const int HashSize = 32;
        private const int Iterations = 10000;

        public string GetHash(string password)
        {
            var salt = new byte[SaltSize];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(salt);
            }
            var hash = DeriveHash(password, salt);

            // The stored form is the prefix, the Base64 salt, a "$", then the Base64 key: a
            // 16-byte salt gives 24 characters and the 32-byte key gives 44.
            return HashPrefix + Convert.ToBase64String(salt) + "$" + Convert.ToBase64String(hash);
        }

        public bool Validate(string password, string hash)
        {
            if (hash == null)
                return false;

            // A string without the prefix is taken to be the old MD5 Base64 form and is compared
            // as plain text.
            if (!hash.StartsWith(HashPrefix, StringComparison.Ordinal))
            {
                var legacyHash = GetLegacyHash(password);
                return legacyHash == hash;
            }

            // The rest must split into exactly two parts, salt and key. A missing or extra "$"
            // fails here. Base64 never contains "$".
            var parts = hash.Substring(HashPrefix.Length).Split('$');
            if (parts.Length != 2)
                return false;

            byte[] salt;
            byte[] expected;
            try
            {
                salt = Convert.FromBase64String(parts[0]);
                expected = Convert.FromBase64String(parts[1]);
            }
            catch (FormatException)
            {
                return false;
            }
            // An empty salt or stored key is rejected before any derivation work is done.
            if (salt.Length == 0 || expected.Length == 0)
                return false;

            var actual = DeriveHash(password, salt);
            return FixedTimeEquals(actual, expected);
        }

        private static byte[] DeriveHash(string password, byte[] salt)
        {
            // The underscore wrapping matches GetLegacyHash, so both formats hash the same text.
            // The derived key is always 32 bytes, so a stored key of any other length never
            // matches.
            var input = Encoding.UTF8.GetBytes("_" + password + "_");
            using (var pbkdf2 = new Rfc2898DeriveBytes(input, salt, Iterations))
            {
                return pbkdf2.GetBytes(HashSize);
            }
        }

        private static string GetLegacyHash(string password)
        {
            var md5 = MD5.Create();
            var input = Encoding.UTF8.GetBytes("_" + password + "_");
            var hash = md5.ComputeHash(input);

            return Convert.ToBase64String(hash);
        }

        private static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            // Seeding with the XOR of the lengths makes arrays of different length unequal, even
            // though the loop walks only the shorter one. Every byte is visited rather than
            // stopping at the first mismatch; for two 32-byte arrays, any differing bit leaves
            // diff nonzero.
            var diff = left.Length ^ right.Length;
            for (var i = 0; i < left.Length && i < right.Length; i++)
                diff |= left[i] ^ right[i];
            return diff == 0;
        }
    }
}
