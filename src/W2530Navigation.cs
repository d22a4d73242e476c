/*
 * Maps dashboard target keys to sitemap numbers and passes label texts straight to
 * W500Localization.T, while the translation hooks return their input unchanged.
 */
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>
    /// Navigation labels and the sitemap numbers of the dashboard targets. No navigation texts are
    /// registered, so TryTranslate finds nothing and labels go through W500Localization.
    /// </summary>
    internal static class W2530Navigation
    {
        /// <summary>
        /// Keys compare case-sensitively; communications and invitations share 8.0, and
        /// wp-training-sync has 5.8.
        /// </summary>
        private static readonly Dictionary<string, string> Numbers = new Dictionary<string, string>
        {
            { "main", "1.0" }, { "nominations", "2.0" }, { "analysis", "3.0" }, { "catalog", "4.0" },
            { "mobile", "5.0" }, { "wp-training-sync", "5.8" }, { "finish", "6.0" }, { "output", "7.0" },
            { "communications", "8.0" }, { "invitations", "8.0" }, { "administration", "9.0" },
            { "certificates", "10.0" }, { "help", "11.0" }
        };

        internal static string Number(string target)
        {
            string number;
            // Null or unlisted targets give an empty string; Number("Main") is "" because the keys
            // are lower case.
            return target != null && Numbers.TryGetValue(target, out number) ? number : "";
        }

        internal static string T(string text)
        {
            return W500Localization.T(text);
        }

        internal static string Path(string title)
        {
            return W500Localization.T(title);
        }

        internal static string Canonical(string text)
        {
            // Returns the text unchanged.
            return text;
        }

        internal static bool TryTranslate(string text, int languageIndex, out string translated)
        {
            // Always false with translated equal to text, so a caller never sees a registered
            // translation.
            translated = text;
            return false;
        }
    }
}
