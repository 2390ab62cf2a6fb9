/*
 * Sorts single characters into kinds by testing the char's code value against fixed inclusive
 * ranges. GetType runs the range tests in a fixed order and returns the first kind that matches. A
 * value that lies in more than one range is therefore reported as the kind tested earlier. IsSplit
 * is a separate test that GetType does not use.
 */
namespace BRANENO.Lib.String
{
    public class CoreWord
    {
        /// <summary>
        /// GetType returns every member except Split, which is tested only through IsSplit.
        /// </summary>
        public enum CharType
        {
            Alpha,
            Number,
            Hira,
            Kata,
            Kan,
            Split,
            Other
        }

        public string[] Words;

        /// <summary>
        /// The tests run in the order Kan, Hira, Kata, Alpha, Number. Example: 12448 passes both
        /// IsHira and IsKata, and GetType returns Hira because IsHira is checked first.
        /// </summary>
        public static CharType GetType(char c)
        {
            if (IsKan(c) == true)
            {
                return CharType.Kan;
            }

            if (IsHira(c) == true)
            {
                return CharType.Hira;
            }

            if (IsKata(c) == true)
            {
                return CharType.Kata;
            }

            if (IsAlpha(c) == true)
            {
                return CharType.Alpha;
            }

            if (IsNumber(c) == true)
            {
                return CharType.Number;
            }

            return CharType.Other;
        }

        /// <summary>
        /// Accepts one inclusive range plus two single values. Both single values also lie inside
        /// IsKata's first range, so each of them passes both tests.
        /// </summary>
        public static bool IsHira(char c)
        {
            if ((12353 <= c) && (c <= 12447))
            {
                return true;
            }

            if ((c == 12540) || (c == 12448))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts four separate inclusive ranges. The range 12441 to 12444 also falls inside
        /// IsHira's main range, so GetType reports those values as Hira.
        /// </summary>
        public static bool IsKata(char c)
        {
            if ((12448 <= c) && (c <= 12543))
            {
                return true;
            }

            if ((12784 <= c) && (c <= 12799))
            {
                return true;
            }

            if ((12441 <= c) && (c <= 12444))
            {
                return true;
            }

            if ((65381 <= c) && (c <= 65439))
            {
                return true;
            }

            return false;
        }

        public static bool IsKan(char c)
        {
            if ((19968 <= c) && (c <= 40911))
            {
                return true;
            }

            if ((63744 <= c) && (c <= 64255))
            {
                return true;
            }

            if ((13312 <= c) && (c <= 19903))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts ASCII digits plus the ten values 65296 to 65305. It only classifies the
        /// character and does not give its digit value.
        /// </summary>
        public static bool IsNumber(char c)
        {
            if (('0' <= c) && (c <= '9'))
            {
                return true;
            }

            if ((65296 <= c) && (c <= 65305))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts ASCII letters of both cases plus two 26-value ranges above 65000.
        /// </summary>
        public static bool IsAlpha(char c)
        {
            if (('a' <= c) && (c <= 'z'))
            {
                return true;
            }

            if (('A' <= c) && (c <= 'Z'))
            {
                return true;
            }

            if ((65345 <= c) && (c <= 65370))
            {
                return true;
            }

            if ((65313 <= c) && (c <= 65338))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts space, period, comma and double quote, plus two ranges of code values.
        /// </summary>
        public static bool IsSplit(char c)
        {
            if (c == ' ')
            {
                return true;
            }

            if (c == '.')
            {
                return true;
            }

            if (c == ',')
            {
                return true;
            }

            if (c == '\"')
            {
                return true;
            }

            if ((65345 <= c) && (c <= 65370))
            {
                return true;
            }

            if ((65313 <= c) && (c <= 65338))
            {
                return true;
            }

            return false;
        }
    }
}
