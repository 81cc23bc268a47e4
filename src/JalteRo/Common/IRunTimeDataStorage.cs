using AlnoVex;
using AlnoVex.ClientRequestsManagement;
using Newtonsoft.Json;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json.Linq;
using System.Net.Http.Headers;
using System.Xml.Serialization;
using System.Runtime.Caching;

namespace JalteRo.Common
{
    /// <summary>
    /// Contract for a keyed store of runtime data. Get returns object, so callers must cast to the
    /// type they stored.
    /// </summary>
    public interface IRunTimeDataStorage
    {
        /// <summary>
        /// Save object in cache
        /// </summary>
        /// <param name="key">unique key</param>
        /// <param name="obj">object to save</param>
        void Set(string key, object obj, long ExpirationSeconds = 600);

        /// <summary>
        /// Get object from cache
        /// </summary>
        /// <param name="key">unique key</param>
        object Get(string key);

        /// <summary>
        /// Removes object from cache by key
        /// </summary>
        /// <param name="key">unique key</param>
        void Remove(string key);

        /// <summary>
        /// Clear cache.
        /// </summary>
        void Clear();
    }
}
