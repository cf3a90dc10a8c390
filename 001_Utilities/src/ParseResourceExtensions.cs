/*
 * Pulls the first through sixth segments out of a slash-separated resource path, skipping one
 * leading slash. Each method walks the separators with successive IndexOf calls and returns the
 * text between the Nth slash and the next one, or up to the end when no slash follows; a segment
 * past the last one comes back as null, except in FirstPart. An empty string throws on the
 * first-character check, and a null string throws too.
 */
namespace Utilities
{
    public static class ParseResourceExtensions
    {
        /// <summary>
        /// Never returns null: "/users/42/items" gives "users", and "/" gives an empty string.
        /// </summary>
        public static string FirstPart(this string resource)
        {
            // Only one leading slash is skipped, so "//a" yields an empty first part.
            int realStart = resource[0] == '/' ? 1 : 0;
            int i = resource.IndexOf('/', realStart);
            if (i < 0)
            {
                return resource.Substring(realStart, resource.Length - realStart);
            }
            return resource.Substring(realStart, i - realStart);
        }

        /// <summary>
        /// Example: "/users/42/items" gives "42"; "users" has no slash after its first segment and
        /// gives null.
        /// </summary>
        public static string SecondPart(this string resource)
        {
            int realStart = resource[0] == '/' ? 1 : 0;
            int i = resource.IndexOf('/', realStart);
            if (i < 0)
            {
                return null;
            }
            // Adjacent slashes produce empty segments: "a//b" gives an empty second part.
            int j = resource.IndexOf('/', i + 1);
            if (j < 0)
            {
                return resource.Substring(i + 1);
            }
            return resource.Substring(i + 1, j - i - 1);
        }

        public static string ThirdPart(this string resource)
        {
            int realStart = resource[0] == '/' ? 1 : 0;
            int i = resource.IndexOf('/', realStart);
            if (i < 0)
            {
                return null;
            }
            int j = resource.IndexOf('/', i + 1);
            if (j < 0)
            {
                return null;
            }
            int k = resource.IndexOf('/', j + 1);
            if (k < 0)
            {
                // A trailing slash counts as a separator, so "a/b/" gives an empty third part
                // rather than null.
                return resource.Substring(j + 1);
            }
            return resource.Substring(j + 1, k - j - 1);
        }

        /// <summary>
        /// Same walk as ThirdPart with one more IndexOf; "/a/b/c/d" gives "d".
        /// </summary>
        public static string FourthPart(this string resource)
        {
            int realStart = resource[0] == '/' ? 1 : 0;
            int i = resource.IndexOf('/', realStart);
            if (i < 0)
            {
                return null;
            }
            int j = resource.IndexOf('/', i + 1);
            if (j < 0)
            {
                return null;
            }
            int k = resource.IndexOf('/', j + 1);
            if (k < 0)
            {
                return null;
            }
            int m = resource.IndexOf('/', k + 1);
            if (m < 0)
            {
                return resource.Substring(k + 1);
            }
            return resource.Substring(k + 1, m - k - 1);
        }

        public static string FifthPart(this string resource)
        {
            int realStart = resource[0] == '/' ? 1 : 0;
            int i = resource.IndexOf('/', realStart);
            if (i < 0)
            {
                return null;
            }
            int j = resource.IndexOf('/', i + 1);
            if (j < 0)
            {
                return null;
            }
            int k = resource.IndexOf('/', j + 1);
            if (k < 0)
            {
                return null;
            }
            int m = resource.IndexOf('/', k + 1);
            if (m < 0)
            {
                return null;
            }
            int n = resource.IndexOf('/', m + 1);
            if (n < 0)
            {
                return resource.Substring(m + 1);
            }
            return resource.Substring(m + 1, n - m - 1);
        }

        /// <summary>
        /// Each deeper level adds one IndexOf, and a separator missing before the wanted segment
        /// returns null.
        /// </summary>
        public static string SixthPart(this string resource)
        {
            int realStart = resource[0] == '/' ? 1 : 0;
            int i = resource.IndexOf('/', realStart);
            if (i < 0)
            {
                return null;
            }
            int j = resource.IndexOf('/', i + 1);
            if (j < 0)
            {
                return null;
            }
            int k = resource.IndexOf('/', j + 1);
            if (k < 0)
            {
                return null;
            }
            int m = resource.IndexOf('/', k + 1);
            if (m < 0)
            {
                return null;
            }
            int n = resource.IndexOf('/', m + 1);
            if (n < 0)
            {
                return null;
            }
            int p = resource.IndexOf('/', n + 1);
            if (p < 0)
            {
                return resource.Substring(n + 1);
            }
            return resource.Substring(n + 1, p - n - 1);
        }
    }
}
