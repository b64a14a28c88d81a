/*
 * Static URL helpers: a loose prefix comparison that ignores slashes and scheme, URL encoding and
 * decoding, searching for the earliest of several words, and an absolute-URI check that also
 * reports file URIs.
 */
using System;
using System.Text;

namespace Pelteria.PlagiarismAnalyzer.SearchEngines
{
    class UrlNormalizer
    {
        [Obsolete()]
        private const string UrlPattern = @"^(http|ftp|https):\/\/[\w\-_]+(\.[\w\-_]+)+([\w\-\.,@?^=%&amp;:/~\+#]*[\w\-\@?^=%&amp;/~\+#])?";

        [Obsolete()]
        public static bool IsValidURLRegex(string url)
        {
            // A new compiled Regex is built on every call.
            System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(
                UrlPattern, System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            return rx.IsMatch(url);
        }

        internal static bool UrlContains(string contains, string url)
        {
            if (contains == null || url == null) return false;
            contains = contains.ToLower().Replace("/", "").Replace("https:", "").Replace("http:", "");
            url = url.ToLower().Replace("/", "").Replace("https:", "").Replace("http:", "");

            return url.StartsWith(contains);
        }

        public static string DecodeUrl(string oldurl)
        {
            return System.Web.HttpUtility.UrlDecode(oldurl);

        }

        public static string EncodeUrl(string oldUrl, string encoding)
        {
            return System.Web.HttpUtility.UrlEncode(oldUrl, System.Text.Encoding.GetEncoding(encoding));
        }

        public static int GetIndexFirstOcurrence(string sentence, out string wordFound, params string[] search)
        {
            int indexMin = -1;
            string _wordFound = "";
            foreach (var s in search)
            {
                var ind = sentence.IndexOf(s);
                // Only matches after index 0 count. For "ab cd" with search "ab" and "cd", "ab" at
                // 0 is skipped and the result is 3 with "cd". With no such match the result is -1
                // and wordFound is "".
                if (ind > 0)
                {
                    if (indexMin < 1)
                    {
                        indexMin = ind;
                        _wordFound = s;
                    }
                    else if (ind < indexMin)
                    {
                        indexMin = ind;
                        _wordFound = s;
                    }
                }
            }
            wordFound = _wordFound;
            return indexMin;
        }

        internal static bool IsValid(string url, out bool isFile)
        {
            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                {
                    isFile = uri.IsFile;
                    return true;
                }
            }
            catch (Exception) { }

            isFile = false;
            return false;
        }
    }
}
