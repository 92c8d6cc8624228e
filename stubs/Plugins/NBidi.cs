// Stand-in for NBidi (the bidirectional-text library): LogicalToVisual reverses each right-to-left
// run (Hebrew, Arabic and the like, with the spaces and marks between its letters) and keeps the
// rest in order.
using System.Text;

namespace NBidi
{
    public static class NBidi
    {
        public static string LogicalToVisual(string logical)
        {
            if (string.IsNullOrEmpty(logical)) return logical;
            var sb = new StringBuilder(logical.Length);
            int i = 0;
            while (i < logical.Length)
            {
                if (!IsRtl(logical[i])) { sb.Append(logical[i++]); continue; }
                // The run ends at its last RTL letter before a left-to-right letter or digit.
                int end = i, j = i;
                while (j < logical.Length && !IsLtrStrong(logical[j]))
                {
                    if (IsRtl(logical[j])) end = j;
                    j++;
                }
                for (int k = end; k >= i; k--) sb.Append(logical[k]);
                i = end + 1;
            }
            return sb.ToString();
        }

        static bool IsRtl(char c)
        {
            return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFF');
        }

        static bool IsLtrStrong(char c)
        {
            return char.IsLetterOrDigit(c) && !IsRtl(c);
        }
    }
}
