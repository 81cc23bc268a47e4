/*
 * Wraps a named MemoryCache behind IRunTimeDataStorage, storing objects under string keys with an
 * absolute expiry. Clear disposes the cache; after that Get returns null and Remove does nothing,
 * until the next Set creates a new, empty cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Caching;

namespace JalteRo.Common
{
    public class RunTimeDataCachedStorage : IRunTimeDataStorage
    {
        MemoryCache cache = null;

        public RunTimeDataCachedStorage()
        {
            cache = new MemoryCache("RunTimeDataCachedStorage");
        }
        
        /// <summary>
        /// Expiry is absolute from now, so with the default 600 an entry set at 10:00:00 expires at
        /// 10:10:00. An existing key is replaced through Set because MemoryCache.Add does not
        /// overwrite an existing entry.
        /// </summary>
        public void Set(string key, object obj,long ExpirationSeconds=600)
        {
            if (cache == null)
                cache = new MemoryCache("RunTimeDataCachedStorage");
            if (cache.Contains(key))
                cache.Set(key, obj, new DateTimeOffset(DateTime.Now.AddSeconds(ExpirationSeconds)));
            else
                cache.Add(key, obj, new DateTimeOffset(DateTime.Now.AddSeconds(ExpirationSeconds)));
        }
        public object Get(string key)
        {
            if (cache == null)
                return null;
            return cache.Get(key);
        }
        public void Remove(string key)
        {
            if (cache == null)
                return;
            if (cache.Contains(key))
                cache.Remove(key);
        }
        
        public void Clear()
        {
            if (cache == null)
                return;
            cache.Dispose();
            cache = null;
        }
    }
}
