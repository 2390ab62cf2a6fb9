/*
 * Assigns a string through a ref parameter, and tests equality by whether the culture-sensitive
 * CompareTo returns zero.
 */
namespace BRANENO.Lib.String
{
    public class CoreUnicodeText
    {
        public static void Copy(ref string dst, string src)
        {
            dst = src;
        }

        public static bool Equal(string dst, string src)
        {
            return (dst.CompareTo(src) == 0);
        }
    }
}
