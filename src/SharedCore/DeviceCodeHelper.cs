/*
 * Creates and checks 12-character device codes drawn from a 32-symbol alphabet and shown as three
 * hyphen-separated groups of four. Generate draws random bytes, while NormalizeExisting accepts
 * loosely typed input and returns either the canonical form or an empty string.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ExamClock.SharedCore
{
    /// <summary>
    /// 设备唯一标识码：12 位大写字母数字（不含易混的 0/O/1/I），写作 XXXX-XXXX-XXXX。
    /// </summary>
    public static class DeviceCodeHelper
    {
        private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int CodeLength = 12;

        public static string Generate()
        {
            var bytes = new byte[CodeLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(bytes);
            }

            // 256 is a multiple of 32, so b % 32 picks each symbol equally often.
            return Format(new string(bytes.Select(b => Alphabet[b % Alphabet.Length]).ToArray()));
        }

        public static string NormalizeExisting(string code)
        {
            // Case, hyphens and whitespace are ignored, e.g. "abcd efgh-jklm" becomes ABCDEFGHJKLM
            // before the check.
            string raw = new string((code ?? string.Empty).ToUpperInvariant().Where(ch => ch != '-' && !char.IsWhiteSpace(ch)).ToArray());
            if (raw.Length != CodeLength || raw.Any(ch => Alphabet.IndexOf(ch) < 0))
            {
                // Empty means invalid; a single symbol outside the alphabet, such as 0 or O,
                // rejects the whole code.
                return string.Empty;
            }

            return Format(raw);
        }

        private static string Format(string raw)
        {
            var builder = new StringBuilder();
            for (int i = 0; i < raw.Length; i++)
            {
                // Puts a hyphen before positions 4 and 8: ABCDEFGHJKLM becomes ABCD-EFGH-JKLM.
                if (i > 0 && i % 4 == 0)
                {
                    builder.Append('-');
                }
                builder.Append(raw[i]);
            }
            return builder.ToString();
        }
    }
}
