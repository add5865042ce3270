using System.Collections.Generic;
using System.Linq;
using MongoDB.Driver;

namespace WelbeRex.Core.Infrastructure.DocumentDB.Helpers
{
    public static class FiltersHelper<T>
    {
        /// <summary>
        /// One filter per key, on "Attributes.&lt;key&gt;", matching any of that key's values.
        /// </summary>
        public static List<FilterDefinition<T>> GetFiltersFromAttributesList(List<KeyValuePair<string, List<string>>> attributes)
        {
            return attributes
                .Select(attribute => Builders<T>.Filter.In("Attributes." + attribute.Key, attribute.Value))
                .ToList();
        }
    }
}
