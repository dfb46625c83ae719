/*
 * Cleans text in both directions. SanitizeInput bounds player-typed text before it joins a prompt.
 * TrySanitize turns raw model output into one player-facing line or returns a reason tag.
 * TrySanitize runs a fixed pipeline: it removes code fences, bracketed JSON spans, markdown
 * characters and a leading "json" word, turns newlines and tabs into spaces, drops other control
 * characters, collapses whitespace and trims wrapping quotes. Only then does it run the
 * forbidden-word check and the length clamp. The word list is the same array object as
 * NeutralityFilter's.
 */
using System;
using System.Linq;
using System.Text;
using Zendenia.Core.Services;

namespace Zendenia.Server.Ai
{
    /// <summary>
    /// Whitelists and scrubs AI output before it ever reaches a player.
    /// Pure logic: no Unity, no sockets — fully unit-testable.
    ///
    /// Rules: drop control characters, strip code fences / markdown /
    /// JSON debris, collapse whitespace, clamp length, and reject any
    /// output that contains a forbidden word.
    /// </summary>
    public static class AiOutputSanitizer
    {
        /// <summary>
        /// Output limit used when a caller passes maxChars of 0 or less.
        /// </summary>
        public const int DefaultMaxChars = 240;
        public const int DefaultMaxInputChars = 200;

        /// <summary>Shared with <c>NeutralityFilter</c>: single source.</summary>
        public static readonly string[] ForbiddenWords = NeutralityFilter.ForbiddenWords;

        /// <summary>
        /// Cleans a player-typed AI input before it is appended to an ask payload.
        /// </summary>
        public static string SanitizeInput(string raw, int maxChars = DefaultMaxInputChars)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return string.Empty;
            }

            // The loop stops as soon as the builder reaches maxChars, so long input is not scanned
            // past that point. Newline and tab become spaces, and other control characters are
            // dropped.
            var builder = new StringBuilder(Math.Min(raw.Length, maxChars));
            for (int i = 0; i < raw.Length && builder.Length < maxChars; i++)
            {
                char c = raw[i];
                if (char.IsControl(c) && c != '\n' && c != '\t')
                {
                    continue;
                }

                builder.Append(c == '\n' || c == '\t' ? ' ' : c);
            }

            string cleaned = CollapseSpaces(builder.ToString());
            if (cleaned.Length > maxChars)
            {
                cleaned = cleaned.Substring(0, maxChars);
            }

            // For example, "  hi\n\n there " becomes "hi there".
            return cleaned.Trim();
        }

        /// <summary>
        /// Attempts to produce a safe player-facing line.
        /// Returns false (with a <paramref name="reason"/> tag) if the model output is not usable.
        /// </summary>
        public static bool TrySanitize(string raw, int maxChars, out string text, out string reason)
        {
            text = string.Empty;
            reason = string.Empty;

            if (string.IsNullOrWhiteSpace(raw))
            {
                reason = "empty";
                return false;
            }

            // The order matters. For "```json\n{\"a\":1}\n```", the fence step removes both fences
            // and the "json" tag, the JSON step removes the braces, and the result is blank, which
            // gives "json_only".
            string value = StripCodeFences(raw);
            value = StripJsonFragments(value);
            value = StripMarkdown(value);
            value = RemoveControlCharacters(value);
            value = CollapseSpaces(value);
            value = TrimQuotesAndPunctuation(value);

            // Any output that reduces to nothing gets "json_only", even when the cause was not
            // JSON.
            if (string.IsNullOrWhiteSpace(value))
            {
                reason = "json_only";
                return false;
            }

            // The forbidden check runs before truncation, so a forbidden word beyond the limit
            // still rejects the whole line.
            if (ContainsForbidden(value))
            {
                reason = "forbidden";
                return false;
            }

            // For example, with a limit of 240, a 300-character line keeps its first 240
            // characters minus any trailing spaces.
            int limit = maxChars <= 0 ? DefaultMaxChars : maxChars;
            if (value.Length > limit)
            {
                value = value.Substring(0, limit).TrimEnd();
            }

            if (value.Length == 0)
            {
                reason = "empty";
                return false;
            }

            text = value;
            return true;
        }

        /// <summary>Convenience: returns the sanitized string or <see cref="string.Empty"/>.</summary>
        public static string SanitizeOrEmpty(string raw, int maxChars)
        {
            if (!TrySanitize(raw, maxChars, out string text, out _))
            {
                return string.Empty;
            }

            return text;
        }

        public static bool ContainsForbidden(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            // Text is lowercased with the invariant culture and searched by ordinal substring, so
            // a match inside a longer word also counts; list entries are compared as stored.
            string lower = text.ToLowerInvariant();
            for (int i = 0; i < ForbiddenWords.Length; i++)
            {
                if (lower.IndexOf(ForbiddenWords[i], StringComparison.Ordinal) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces each {..} or [..] span with one space, counting nested brackets of the opening
        /// type only. "Hi {\"a\":{\"b\":1}} there" becomes "Hi   there". A bracket that is never
        /// closed removes everything to the end, and a stray closing bracket is kept.
        /// </summary>
        public static string StripJsonFragments(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(text.Length);
            int i = 0;
            while (i < text.Length)
            {
                char ch = text[i];
                if (ch == '{' || ch == '[')
                {
                    char closing = ch == '{' ? '}' : ']';
                    int nested = 0;
                    int j = i;
                    for (; j < text.Length; j++)
                    {
                        if (text[j] == ch)
                        {
                            nested++;
                        }
                        else if (text[j] == closing)
                        {
                            nested--;
                            if (nested == 0)
                            {
                                j++;
                                break;
                            }
                        }
                    }

                    i = j;
                    builder.Append(' ');
                    continue;
                }

                builder.Append(ch);
                i++;
            }

            return builder.ToString();
        }

        private static string StripCodeFences(string text)
        {
            // Both the "```json" and "```JSON" tags are removed together with their fence; any
            // other language word after a fence stays in the text.
            if (text.IndexOf("```", StringComparison.Ordinal) < 0)
            {
                return text;
            }

            return text
                .Replace("```json", " ")
                .Replace("```JSON", " ")
                .Replace("```", " ");
        }

        /// <summary>
        /// Drops every '*', '`' and '#' anywhere in the text, so "#1" becomes "1". A backslash is
        /// dropped and the next character is handled normally, so "\*" vanishes completely; only a
        /// backslash at the very end is kept.
        /// </summary>
        private static string StripMarkdown(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                switch (ch)
                {
                    case '*':
                    case '`':
                        continue;
                    case '#':
                        continue;
                    case '\\':
                        if (i + 1 < text.Length)
                        {
                            continue;
                        }
                        builder.Append(ch);
                        continue;
                    default:
                        builder.Append(ch);
                        break;
                }
            }

            string value = builder.ToString();

            // leading "json" hallucination prefix
            string trimmed = value.TrimStart();
            // The four letters are matched case-insensitively at the start and removed together
            // with any leading whitespace.
            if (trimmed.StartsWith("json", StringComparison.OrdinalIgnoreCase))
            {
                value = trimmed.Substring(4);
            }

            return value;
        }

        private static string RemoveControlCharacters(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Applies the same rule as the SanitizeInput loop, but without a length cap.
            var builder = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsControl(c) && c != '\n' && c != '\t')
                {
                    continue;
                }

                builder.Append(c == '\n' || c == '\t' ? ' ' : c);
            }

            return builder.ToString();
        }

        private static string CollapseSpaces(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Any run of Unicode whitespace becomes a single space and the result is trimmed, for
            // example "a \t  b " becomes "a b".
            var builder = new StringBuilder(text.Length);
            bool previousSpace = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (char.IsWhiteSpace(c))
                {
                    if (!previousSpace)
                    {
                        builder.Append(' ');
                    }

                    previousSpace = true;
                    continue;
                }

                previousSpace = false;
                builder.Append(c);
            }

            return builder.ToString().Trim();
        }

        private static string TrimQuotesAndPunctuation(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }

            // Strips quotes, guillemets, backticks and asterisks from both ends, then trailing
            // commas, colons and semicolons. For example, "«Hello,»" becomes "Hello".
            return text.Trim().Trim('"', '\'', '«', '»', '`', '*', ' ').TrimEnd(',', ':', ';', ' ').Trim();
        }
    }
}
