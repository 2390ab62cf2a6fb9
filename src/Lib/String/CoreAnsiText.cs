/*
 * Converts between .NET strings and fixed-size, zero-terminated byte buffers, and parses and
 * formats numbers stored in them. SetString and Copy write text into a caller's buffer and always
 * leave a terminating zero inside it. GetString, Length, Equal and Search read only up to the
 * first zero byte or the given window, whichever comes first. The numeric helpers go through
 * GetString and SetString and turn parse failures into 0. The two StringToArray overloads split
 * one buffer into several integer fields on a separator byte.
 */
namespace BRANENO.Lib.String
{
    using BRANENO.Lib.MathEx;
    using System;
    using System.Text;

    public class CoreAnsiText
    {
        /// <summary>
        /// Encodes the whole string as UTF-8, with no terminating zero added.
        /// </summary>
        public static byte[] StringToByte(string src)
        {
            return Encoding.GetEncoding("utf-8").GetBytes(src);
        }

        public static string ByteToUnicode(byte[] src)
        {
            return Encoding.GetEncoding("utf-8").GetString(src, 0, src.Length);
        }

        /// <summary>
        /// Encodes src as ASCII, or as UTF-8 when isUnicode is set. A maxlen of 0 or less means
        /// "use all room from off to the end of dst". The terminating zero is written by Copy.
        /// </summary>
        public static void SetString(
            byte[] dst,
            string src,
            int maxlen = 0,
            int off = 0,
            bool isUnicode = false)
        {
            byte[] byteSrc;
            if (isUnicode == true)
            {
                byteSrc = Encoding.GetEncoding("utf-8").GetBytes(src);
            }
            else
            {
                byteSrc = Encoding.GetEncoding("us-ascii").GetBytes(src);
            }

            if (maxlen <= 0)
            {
                maxlen = dst.Length - off;
            }
            else
            {
                // An explicit maxlen is limited to the room left after off, so the write cannot
                // run past the end of dst.
                CoreMath.MaxLimit(ref maxlen, dst.Length - off);
            }

            Copy(dst, byteSrc, maxlen, off, 0);
        }

        /// <summary>
        /// Reads bytes from off up to the first zero or the end of the window, and decodes them
        /// with the same encoding choice as SetString. A maxlen of 0 or less means the whole
        /// buffer.
        /// </summary>
        public static void GetString(
            out string dst,
            byte[] src,
            int maxlen = 0,
            int off = 0,
            bool isUnicode = false)
        {
            if (maxlen <= 0)
            {
                maxlen = src.Length;
            }

            CoreMath.MaxLimit(ref maxlen, src.Length - off);
            // Shrinks the count to the terminated length, so bytes after the first zero are never
            // decoded.
            maxlen = Length(src, maxlen, off);

            if (isUnicode == true)
            {
                dst = Encoding.GetEncoding("utf-8").GetString(src, off, maxlen);
            }
            else
            {
                dst = Encoding.GetEncoding("us-ascii").GetString(src, off, maxlen);
            }
        }

        /// <summary>
        /// Copies bytes and stops right after copying a zero. Otherwise it terminates the copy: the
        /// zero goes after the last copied byte when there is room, else over the last byte.
        /// Example: with dst of length 4 and src of "abcdef", maxlen becomes 4, so "abcd" is copied
        /// and dst[3] is then zeroed, leaving "abc".
        /// </summary>
        public static void Copy(
            byte[] dst,
            byte[] src,
            int maxlen = 0,
            int offDst = 0,
            int offSrc = 0)
        {
            if (maxlen <= 0)
            {
                // The default length is the smaller of the two remaining spans.
                maxlen = CoreMath.Min(src.Length - offSrc, dst.Length - offDst);
            }

            CoreMath.MaxLimit(ref maxlen, src.Length - offSrc);
            CoreMath.MaxLimit(ref maxlen, dst.Length - offDst);

            int i;

            for (i = 0; i < maxlen; i++)
            {
                dst[offDst + i] = src[offSrc + i];
                if (dst[offDst + i] == 0)
                {
                    return;
                }
            }

            if ((offDst + maxlen) < dst.Length)
            {
                dst[offDst + maxlen] = 0;
            }
            else
            {
                dst[(offDst + maxlen) - 1] = 0;
            }
        }

        /// <summary>
        /// Returns false at once when the terminated lengths differ. It then compares byte by byte
        /// and returns true when both buffers reach a zero at the same place, or when the window
        /// ends without a difference.
        /// </summary>
        public static bool Equal(
            byte[] s1,
            byte[] s2,
            int maxlen = 0,
            int off1 = 0,
            int off2 = 0)
        {
            if (Length(s1, maxlen, off1) != Length(s2, maxlen, off2))
            {
                return false;
            }

            if (maxlen <= 0)
            {
                maxlen = CoreMath.Max(s1.Length - off1, s2.Length - off2);
            }

            CoreMath.MaxLimit(ref maxlen, s1.Length - off1);
            CoreMath.MaxLimit(ref maxlen, s2.Length - off2);

            int i;

            for (i = 0; i < maxlen; i++)
            {
                if ((s1[off1 + i] == 0) && (s2[off2 + i] == 0))
                {
                    return true;
                }

                if (s1[off1 + i] != s2[off2 + i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns the number of bytes before the first zero, counted from off. When no zero lies
        /// within the window, it returns the window size.
        /// </summary>
        public static int Length(
            byte[] src,
            int maxlen = 0,
            int off = 0)
        {
            if (maxlen <= 0)
            {
                maxlen = src.Length - off;
            }

            CoreMath.MaxLimit(ref maxlen, src.Length - off);

            int i;

            for (i = 0; i < maxlen; i++)
            {
                if (src[off + i] == 0)
                {
                    return i;
                }
            }

            return i;
        }

        /// <summary>
        /// Returns the absolute index into src, not an index relative to off, or -1. The match test
        /// runs before the zero test, so a search for 0 finds the terminator. A zero reached first
        /// ends the search with -1.
        /// </summary>
        public static int Search(
            byte[] src,
            byte c,
            int maxlen = 0,
            int off = 0)
        {
            if (maxlen <= 0)
            {
                maxlen = src.Length - off;
            }

            CoreMath.MaxLimit(ref maxlen, src.Length - off);

            int i;

            for (i = off; i < off + maxlen; i++)
            {
                if (src[i] == c)
                {
                    return i;
                }

                if (src[i] == 0)
                {
                    return -1;
                }
            }

            return -1;
        }

        /// <summary>
        /// Parses the ASCII text up to the first zero with Convert.ToInt32. Empty, malformed or
        /// out-of-range text gives 0 instead of an exception.
        /// </summary>
        public static int StringToInt(
            byte[] src,
            int maxlen = 0,
            int off = 0)
        {
            try
            {
                string buff;

                GetString(out buff, src, maxlen, off, false);

                return Convert.ToInt32(buff);
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (OverflowException)
            {
                return 0;
            }
            catch (ArgumentNullException)
            {
                return 0;
            }
        }

        /// <summary>
        /// Writes the decimal text of val. The fallback writes "0" at the start of dst, without
        /// using maxlen or off.
        /// </summary>
        public static void IntToString(
            byte[] dst,
            int val,
            int maxlen = 0,
            int off = 0)
        {
            try
            {
                string buff = Convert.ToString(val);

                SetString(dst, buff, maxlen, off);
            }
            catch (FormatException)
            {
                SetString(dst, "0");
            }
            catch (OverflowException)
            {
                SetString(dst, "0");
            }
            catch (ArgumentNullException)
            {
                SetString(dst, "0");
            }
        }

        public static double StringToDouble(
            byte[] src,
            int maxlen = 0,
            int off = 0)
        {
            try
            {
                string buff;

                GetString(out buff, src, maxlen, off, false);

                return Convert.ToDouble(buff);
            }
            catch (FormatException)
            {
                return 0;
            }
            catch (OverflowException)
            {
                return 0;
            }
            catch (ArgumentNullException)
            {
                return 0;
            }
        }

        public static void DoubleToString(
            byte[] dst,
            double val,
            int maxlen = 0,
            int off = 0)
        {
            try
            {
                string buff = Convert.ToString(val);

                SetString(dst, buff, maxlen, off);
            }
            catch (FormatException)
            {
                SetString(dst, "0");
            }
            catch (OverflowException)
            {
                SetString(dst, "0");
            }
            catch (ArgumentNullException)
            {
                SetString(dst, "0");
            }
        }

        /// <summary>
        /// Splits a comma-style list in src into up to numArray ints. Example: "12,7,x" with
        /// numArray 4 gives {12, 7, 0, 0}, because "x" fails to parse and the unused slot stays at
        /// its cleared 0.
        /// </summary>
        public static void StringToArray(int[] dst, byte[] src, int numArray)
        {
            int i;

            byte[] buff = new byte[256];
            // Copy keeps at most 255 text bytes in the 256-byte buffer, because it zeroes the last
            // byte when src fills the whole buffer.
            Copy(buff, src, 256);

            // Every slot is cleared first, so fields the loop never reaches read as 0.
            for (i = 0; i < numArray; i++)
            {
                dst[i] = 0;
            }

            int n = 0;
            for (i = 0; i < numArray; i++)
            {
                // Looks for the separator byte value 44 from the start of the current field.
                int j = Search(buff, 44, 256, n);
                if (j >= 0)
                {
                    // Putting a zero over the separator makes StringToInt read only the current
                    // field. n then moves past the separator to the next field.
                    buff[j] = 0;

                    dst[i] = StringToInt(buff, 256, n);
                    n = j + 1;
                }
                else
                {
                    // No separator remains, so this is the last field. The remaining slots keep
                    // their 0.
                    dst[i] = StringToInt(buff, 256, n);
                    return;
                }
            }
        }

        /// <summary>
        /// Same parsing as the int overload. Each value is cast to byte, so in an unchecked context
        /// only the low 8 bits are kept; for example 300 becomes 44 and -1 becomes 255.
        /// </summary>
        public static void StringToArray(byte[] dst, byte[] src, int numArray)
        {
            int i;

            byte[] buff = new byte[256];
            Copy(buff, src, 256);

            for (i = 0; i < numArray; i++)
            {
                dst[i] = 0;
            }

            int n = 0;
            for (i = 0; i < numArray; i++)
            {
                int j = Search(buff, 44, 256, n);
                if (j >= 0)
                {
                    buff[j] = 0;

                    dst[i] = (byte)StringToInt(buff, 256, n);
                    n = j + 1;
                }
                else
                {
                    dst[i] = (byte)StringToInt(buff, 256, n);
                    return;
                }
            }
        }
    }
}
