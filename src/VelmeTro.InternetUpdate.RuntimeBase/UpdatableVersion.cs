/*
 * Turns dotted version strings into arrays of integers and compares them number by number rather
 * than as text. Compare(string, string) runs Convert on both sides and then compares the arrays.
 * The Version property is a separate holder that these static methods do not use.
 */
namespace VelmeTro.InternetUpdate.RuntimeBase
{
    using System;
    using System.Text.RegularExpressions;

    class UpdatableVersion
    {
        private string version;
        public UpdatableVersion()
        {
            version = "";
        }
        public string Version { set => version = value; get => version; }

        /// <summary>
        /// Leading letters are stripped and parts are split on '.' or ','. Example: "v1.2,3b"
        /// becomes [1,2,0], because a part that cannot be parsed becomes 0.
        /// </summary>
        public static int[] Convert(string version)
        {
            // A null version throws here.
            version = version.Trim();

            // we don't deal with a beta number -- original implementation
            var regex = new Regex("^[a-zA-Z]");
            // Leading ASCII letters are removed one at a time. Example: "beta2" becomes "2".
            while (regex.Match(version).Success)
            {
                version = version.Substring(1);
            }

            // An empty string splits into one empty part, which then converts to [0].
            string[] list = version.Split(".,".ToCharArray());
            if (list.Length > 0)
            {
                int[] result = new int[list.Length];
                for (int i = 0; i < list.Length; i++)
                {
                    result[i] = 0;
                    // On failure TryParse writes 0. Example: "1..3" gives [1,0,3], and an
                    // overflowing part also gives 0. A leading sign is accepted, so "-1" gives -1.
                    int.TryParse(list[i], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out result[i]);
                }
                return result;
            }
            return new int[0];
        }

        private static int Compare(int[]? arr0, int[]? arr1)
        {
            // A null or empty array is treated as the single part 0.
            if (arr0 == null || arr0.Length == 0)
            {
                arr0 = new int[] { 0 };
            }
            if (arr1 == null || arr1.Length == 0)
            {
                arr1 = new int[] { 0 };
            }

            // Missing trailing parts count as 0, so "1.2" equals "1.2.0", and an empty version
            // equals "0".
            for (int i = 0; i < arr0.Length || i < arr1.Length; i++)
            {
                int x0 = i < arr0.Length ? arr0[i] : 0;
                int x1 = i < arr1.Length ? arr1[i] : 0;

                // Example: "1.10" against "1.9" compares 10 with 9 and returns 1, where a text
                // comparison would put "1.10" first.
                if (x0 < x1)
                {
                    return -1;
                }

                if (x0 != x1)
                {
                    return 1;
                }
            }
            // All parts are equal, including any missing parts counted as zeros.
            return 0;
        }

        public static int Compare(string version0, string version1)
        {
            return Compare(Convert(version0), Convert(version1));
        }
    }
}
