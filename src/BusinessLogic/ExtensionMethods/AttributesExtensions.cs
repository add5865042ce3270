using System.Collections.Generic;
using System.Linq;

namespace WelbeRex.Core.Infrastructure.BusinessLogic.ExtensionMethods
{
    /// <summary>
    /// Parses an attributes string of Key:Value pairs joined by commas, e.g. "Color:Red,Size:L".
    /// </summary>
    public static class AttributesExtensions
    {
        /// <summary>
        /// Every pair, in order.
        /// </summary>
        public static List<KeyValuePair<string, string>> ToAttributesKeyValuePairList(this string attributes)
        {
            return attributes.Split(',')
                .Select(pair => pair.Split(':', 2))
                .Select(pair => new KeyValuePair<string, string>(pair[0], pair[1]))
                .ToList();
        }

        /// <summary>
        /// The pairs grouped by key: "Color:Red,Color:Blue,Size:L" gives Color with Red and Blue,
        /// and Size with L.
        /// </summary>
        public static List<KeyValuePair<string, List<string>>> ToAttributesList(this string attributes)
        {
            return attributes.ToAttributesKeyValuePairList()
                .GroupBy(pair => pair.Key)
                .Select(group => new KeyValuePair<string, List<string>>(group.Key, group.Select(pair => pair.Value).ToList()))
                .ToList();
        }
    }
}
