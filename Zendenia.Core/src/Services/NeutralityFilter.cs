/*
 * Checks free text for listed word roots, and separately reshapes text into one line of bounded
 * length. ContainsForbidden only reports a match and Clean only changes whitespace and length, so
 * neither removes flagged words.
 */
using System;
using System.Text;

namespace Zendenia.Core.Services
{
    /// <summary>
    /// Детерминированная фильтрация записок Ордена.
    /// Запрещённые слова — корни-подстроки. Вызывающий обязан заменить небезопасный
    /// текст на нейтральную альтернативу, а не публиковать его.
    /// </summary>
    public static class NeutralityFilter
    {
        /// <summary>
        /// Entries are lowercase because the text is lowercased before matching.
        /// </summary>
        public static readonly string[] ForbiddenWords = {
            "росси","украин","сша","америк","германи","франци","британ","китай","япони","польш","итали","испани","канад","австрали",
            "google","microsoft","apple","tesla","nike","adidas","coca","pepsi","facebook","instagram","twitter","openai","chatgpt","netflix","samsung","amazon"
        };

        public static bool ContainsForbidden(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string lower = text.ToLowerInvariant();
            for (int i = 0; i < ForbiddenWords.Length; i++)
            {
                string word = ForbiddenWords[i];
                // The search is ordinal, so it ignores case only because ToLowerInvariant was
                // applied first.
                int at = lower.IndexOf(word, StringComparison.Ordinal);
                while (at >= 0)
                {
                    // Обязательная граница слева защищает обычные слова, внутри которых встречается корень.
                    // Корень без границ справа специально ловит окончания.
                    bool leftBoundary = at == 0 || !char.IsLetter(lower[at - 1]);
                    if (leftBoundary) return true;
                    // The search continues from the next position, so a root preceded by a letter
                    // does not hide a later match at a word start: in "xcoca coca" the second
                    // match returns true.
                    at = lower.IndexOf(word, at + 1, StringComparison.Ordinal);
                }
            }
            return false;
        }

        public static string Clean(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text)) return string.Empty;
            StringBuilder builder = new StringBuilder(System.Math.Min(text.Length, maxChars));
            bool lastWasSpace = false;
            // Stops once maxChars characters are kept, so truncation happens before the final trim
            // and the result can be shorter than maxChars.
            for (int i = 0; i < text.Length && builder.Length < maxChars; i++)
            {
                char c = text[i];
                // Line breaks and tabs become spaces before the control-character check, so they
                // survive as spaces instead of being dropped.
                if (c == '\r' || c == '\n' || c == '\t') c = ' ';
                if (char.IsControl(c)) continue;
                if (c == ' ')
                {
                    // Runs of spaces collapse to one: "a \n\t b" becomes "a b".
                    if (lastWasSpace) continue;
                    lastWasSpace = true;
                }
                else lastWasSpace = false;
                builder.Append(c);
            }
            return builder.ToString().Trim();
        }
    }
}
