/*
 * Extension helpers for text and tables: the marker-slicing methods that EventExecutionContext
 * uses to split templates, length-clamped substring helpers, and a pipe-separated text dump of a
 * DataTable.
 */
using System;
using System.Linq;
using System.Data;
using System.IO;

namespace TorroTec
{
    public static class Extensions
    {
        /// <summary>
        /// Returns the text between the first occurrence of first and the next occurrence of second
        /// after it, or empty if either is missing; for example, "a[x]b[y]" with "[" and "]" gives
        /// "x".
        /// </summary>
        public static string GetStringInbetween(this string token, string first, string second)
        {
            if (!token.Contains(first)) return "";

            var afterFirst = token.Split(new[] { first }, StringSplitOptions.None)[1];

            if (!afterFirst.Contains(second)) return "";

            var result = afterFirst.Split(new[] { second }, StringSplitOptions.None)[0];

            return result;
        }

        /// <summary>
        /// Cuts at the first occurrence of find; EventExecutionContext checks Contains before
        /// calling.
        /// </summary>
        public static string GetRightString(this string  str, string find)
        {
            return str.Substring(str.IndexOf(find) + find.Length);
        }

        public static string GetLeftString(this string str, string find)
        {
            return str.Substring(0, str.IndexOf(find));
        }

        public static string Left(this string str, int length)
        {
            if (length >= str.Length)
                return str;
            else
                return str.Substring(0, length);
        }

        /// <summary>
        /// An index past the end is clamped to the last character, so "abc" with index 5 and length
        /// 2 gives "c".
        /// </summary>
        public static string Right(this string str, int index, int length)
        {
            if (index >= str.Length)
                index = str.Length - 1;

            if (index + length >= str.Length)
                return str.Substring(index);
            else
                return str.Substring(index, length);
        }

        public static string GetString(this DataTable table)
        {
            // Set up variables.
            StringWriter sourceFlat = new StringWriter();
            sourceFlat.WriteLine();
            
            foreach (DataColumn column in table.Columns)
            {
                sourceFlat.Write(column.ColumnName + " | ");
            }

            foreach (DataRow row in table.Rows)
            {
                object[] array = row.ItemArray;
                for (int i = 0; i < array.Length - 1; i++)
                {
                    sourceFlat.Write(array[i].ToString() + " | ");
                }
                // The last cell of each row is written without a trailing separator and ends the
                // line.
                sourceFlat.WriteLine(array[array.Length - 1].ToString());
            }

            return sourceFlat.ToString();
        }
    }
}
