/*
 * Extension methods that join lists into comma-separated, quoted comma-separated or bar-separated
 * strings, and split such strings back into lists. The joiners build the text by repeated
 * concatenation. The splitters return a new empty list for input that NotEmpty rejects.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvaNex.Client.Helpers
{
    public static class CommaListHelper
    {
        #region To Comma/Bar String
        public static string ToCommaString(this List<string> list)
        {
            var result = string.Empty;
            foreach (var item in list)
            {
                // Whether a separator goes in depends on the text built so far, as judged by
                // NotEmpty, not on the item's position; for example ["a", "b"] gives "a,b". A null
                // list throws from the foreach.
                if (result.NotEmpty())
                {
                    result += ",";
                }
                result += item;
            }
            return result;
        }

        public static string ToQuotedCommaString(this List<string> list)
        {
            var result = string.Empty;
            foreach (var item in list)
            {
                if (result.NotEmpty())
                    result += ",";
                // Each item is wrapped in single quotes with no escaping, so ["x", "y"] gives
                // 'x','y'.
                result += "\'" + item + "\'";
            }
            return result;
        }
        
        public static string ToBarString(this List<string> list)
        {
            var result = string.Empty;
            foreach (var item in list)
            {
                if (result.NotEmpty())
                {
                    result += "|";
                }
                result += item;
            }
            return result;
        }

        public static string ToCommaString(this List<int> list)
        {
            var result = string.Empty;
            foreach (var item in list)
            {
                if (result.NotEmpty())
                {
                    result += ",";
                }
                result += item.ToString();
            }
            return result;
        }
        #endregion

        #region To List
        public static List<int> ToIntList(this string list)
        {
            var result = new List<int>();
            if (list.NotEmpty())
            {
                // Each piece is converted by ToInt, so "3,5" yields [3, 5]; a trailing comma
                // produces an extra piece that is also passed to ToInt.
                result = list.Split(',').Select(s => s.ToInt()).ToList();
            }
            return result;
        }

        public static List<string> BarStringToList(this string list)
        {
            var result = new List<string>();
            if (list.NotEmpty())
            {
                // Pieces are kept as they are, including empty ones, so "a||b" gives three
                // entries.
                result = list.Split('|').ToList();
            }
            return result;
        }

        public static List<int> BarStringToIntList(this string list)
        {
            var result = new List<int>();
            if (list.NotEmpty())
            {
                foreach (var intString in list.Split('|').ToList())
                {
                    result.Add(intString.ToInt());
                }
            }
            return result;
        }
        #endregion
    }
}
