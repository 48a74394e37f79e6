/*
 * Wraps the process-wide default MemoryCache, so every instance reads and writes the same entries
 * by string key.
 */
using System;
using System.Runtime.Caching;

namespace KSClientDAO.DbDataReaderHelper
{
    public class MemoryCacher
    {
        public object GetValue(string key)
        {
            MemoryCache memoryCache = MemoryCache.Default;
            return memoryCache.Get(key);
        }

        /// <summary>
        /// Returns false and keeps the existing entry when the key is already present; the new item
        /// expires at absExpiration.
        /// </summary>
        public bool Add(string key, object value, DateTimeOffset absExpiration)
        {
            MemoryCache memoryCache = MemoryCache.Default;
            return memoryCache.Add(key, value, absExpiration);
        }

        public void Delete(string key)
        {
            MemoryCache memoryCache = MemoryCache.Default;
            if (memoryCache.Contains(key))
            {
                memoryCache.Remove(key);
            }
        }
    }
}
