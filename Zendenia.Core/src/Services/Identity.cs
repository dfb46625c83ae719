/*
 * Creates random tokens, hashes them to hex, cleans player names and formats public player tags.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Zendenia.Core.Services
{
    public static class Identity
    {
        public static string NewToken()
        {
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
            // The 32 random bytes become 43 URL-safe Base64 characters: '+' and '/' are swapped
            // for '-' and '_', and the trailing padding is dropped.
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static string HashToken(string token)
        {
            // Null or empty tokens return an empty string rather than the hash of empty input.
            if (string.IsNullOrEmpty(token)) return string.Empty;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(token));
                StringBuilder builder = new StringBuilder(hash.Length * 2);
                // Writes the 32-byte SHA-256 digest as 64 lowercase hex characters.
                for (int i = 0; i < hash.Length; i++) builder.Append(hash[i].ToString("x2"));
                return builder.ToString();
            }
        }

        public static string SanitizeName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "Выживший";
            StringBuilder builder = new StringBuilder(24);
            string trimmed = name.Trim();
            for (int i = 0; i < trimmed.Length; i++)
            {
                char c = trimmed[i];
                if (char.IsControl(c)) continue;
                builder.Append(c);
                // Control characters are skipped and the name is cut at 20 kept characters. A name
                // that ends up blank after trimming gets the default.
                if (builder.Length >= 20) break;
            }
            string clean = builder.ToString().Trim();
            return clean.Length == 0 ? "Выживший" : clean;
        }

        /// <summary>Короткая публичная метка для табло и записок.</summary>
        public static string Tag(int playerId)
            => playerId <= 0 ? "#—" : $"#{playerId}";
    }
}
