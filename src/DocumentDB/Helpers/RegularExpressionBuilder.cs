/*
 * Makes a BSON regex with the "i" option, so MongoDB matches the pattern ignoring case.
 */
using MongoDB.Bson;

namespace WelbeRex.Core.Infrastructure.DocumentDB.Helpers
{
    public static class RegularExpressionBuilder
    {
        public static BsonRegularExpression CreateIgnoreCase(string pattern)
        {
            return new BsonRegularExpression(pattern, "i");
        }
    }
}
