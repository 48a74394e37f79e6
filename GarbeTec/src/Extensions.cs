/*
 * Lazily splits a list into consecutive chunks of chunkSize items, the last holding the remainder:
 * 7 items by 3 yield 3, 3, 1.
 */
using System.Collections.Generic;

namespace GarbeTec
{
    public static class Extensions
    {
        public static IEnumerable<List<T>> Partition<T>(this List<T> values, int chunkSize)
        {
            for (int i = 0; i < values.Count; i += chunkSize)
            {
                yield return values.GetRange(i, System.Math.Min(chunkSize, values.Count - i));
            }
        }
    }
}
