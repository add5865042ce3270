/*
 * Part of the stand-in for a MongoDB server (see Server.cs): matches filters, sorts, and runs the
 * aggregation stages that the library sends, over BsonDocument alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStandIn
{
    public static class Query
    {
        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            // Only $and and $or are read as top-level operators. Any other name starting with $,
            // such as $nor, is taken as a field path here and matches nothing, whereas MongoDB
            // evaluates $nor.
            return filter.All(element => element.Name switch
            {
                "$and" => element.Value.AsBsonArray.All(part => Matches(document, part.AsBsonDocument)),
                "$or" => element.Value.AsBsonArray.Any(part => Matches(document, part.AsBsonDocument)),
                _ => MatchesField(Values(document, element.Name.Split('.'), 0).ToList(), element.Value)
            });
        }

        private static bool MatchesField(List<BsonValue> values, BsonValue condition)
        {
            if (!(condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith("$")))
            {
                return values.Any(value => Equal(value, condition));
            }
            // Operators outside this list throw NotSupportedException, whereas MongoDB also
            // handles $ne, $exists, $all, $size and $elemMatch.
            return operators.All(op => op.Name switch
            {
                "$eq" => values.Any(value => Equal(value, op.Value)),
                "$in" => op.Value.AsBsonArray.Any(item => values.Any(value => Equal(value, item))),
                "$nin" => !op.Value.AsBsonArray.Any(item => values.Any(value => Equal(value, item))),
                "$gt" => values.Any(value => Compare(value, op.Value) > 0),
                "$gte" => values.Any(value => Compare(value, op.Value) >= 0),
                "$lt" => values.Any(value => Compare(value, op.Value) < 0),
                "$lte" => values.Any(value => Compare(value, op.Value) <= 0),
                "$regex" => values.Any(value => Equal(value, op.Value is BsonRegularExpression regex
                    ? regex : new BsonRegularExpression(op.Value.AsString, operators.GetValue("$options", "").AsString))),
                "$options" => true,
                _ => throw new NotSupportedException($"unknown operator {op.Name}")
            });
        }

        // Every value that a dotted path reaches: through sub-documents, into each element of an
        // array (or one element, for a number), and a missing field as null.
        private static IEnumerable<BsonValue> Values(BsonValue value, string[] path, int depth)
        {
            if (depth == path.Length)
            {
                return value is BsonArray leaf ? leaf.Prepend(leaf) : new[] { value };
            }
            if (value is BsonDocument document)
            {
                return document.TryGetValue(path[depth], out var child) ? Values(child, path, depth + 1) : new[] { BsonNull.Value };
            }
            if (value is BsonArray array)
            {
                return int.TryParse(path[depth], out var index)
                    ? array.Skip(index).Take(1).SelectMany(item => Values(item, path, depth + 1))
                    : array.OfType<BsonDocument>().SelectMany(item => Values(item, path, depth));
            }
            return new[] { BsonNull.Value };
        }

        private static bool Equal(BsonValue value, BsonValue condition)
        {
            return condition is BsonRegularExpression regex
                ? value.IsString && regex.ToRegex().IsMatch(value.AsString)
                : Compare(value, condition) == 0;
        }

        // Numbers compare with numbers and every other type only with itself; null when they can't.
        private static int? Compare(BsonValue value, BsonValue other)
        {
            var sameKind = value.IsNumeric ? other.IsNumeric : value.BsonType == other.BsonType;
            return sameKind ? value.CompareTo(other) : null;
        }

        /// <summary>The value at a path through sub-documents, or null when it finds nothing.</summary>
        private static BsonValue Get(BsonDocument document, string path)
        {
            BsonValue value = document;
            foreach (var part in path.Split('.'))
            {
                value = value is BsonDocument parent && parent.TryGetValue(part, out var child) ? child : null;
            }
            return value;
        }

        public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonValue sort)
        {
            if (!(sort is BsonDocument keys) || keys.ElementCount == 0)
            {
                return documents;
            }
            // Get does not step into arrays, and an array value compares as a whole. MongoDB
            // follows dotted paths through arrays and sorts by an array's smallest element
            // ascending and its largest descending.
            return documents.OrderBy(document => document, Comparer<BsonDocument>.Create((left, right) => keys
                .Select(key => key.Value.ToInt32() * (Get(left, key.Name) ?? BsonNull.Value).CompareTo(Get(right, key.Name) ?? BsonNull.Value))
                .FirstOrDefault(order => order != 0)));
        }

        public static List<BsonDocument> Aggregate(IEnumerable<BsonDocument> documents, BsonArray pipeline)
        {
            foreach (var stage in pipeline.Select(stage => stage.AsBsonDocument.GetElement(0)))
            {
                var spec = stage.Value;
                // Stages other than these six throw here, whereas a MongoDB server also runs
                // stages such as $unwind, $lookup and $count.
                documents = stage.Name switch
                {
                    "$match" => documents.Where(document => Matches(document, spec.AsBsonDocument)),
                    "$group" => Group(documents, spec.AsBsonDocument),
                    "$project" => documents.Select(document => Project(document, spec.AsBsonDocument)),
                    "$sort" => Sort(documents, spec),
                    "$skip" => documents.Skip(spec.ToInt32()),
                    "$limit" => documents.Take(spec.ToInt32()),
                    _ => throw new NotSupportedException($"unknown stage {stage.Name}")
                };
                documents = documents.ToList();
            }
            return documents.ToList();
        }

        // A "$path" gives the value there, a document evaluates each field (leaving out those that
        // find nothing), and anything else is a constant.
        private static BsonValue Evaluate(BsonValue expression, BsonDocument document)
        {
            if (expression is BsonString path && path.Value.StartsWith("$"))
            {
                return Get(document, path.Value.Substring(1));
            }
            if (expression is BsonDocument fields)
            {
                return new BsonDocument(fields
                    .Select(field => (field.Name, Value: Evaluate(field.Value, document)))
                    .Where(field => field.Value != null)
                    .Select(field => new BsonElement(field.Name, field.Value)));
            }
            return expression;
        }

        private static IEnumerable<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument spec)
        {
            var groups = new Dictionary<BsonValue, BsonDocument>();
            foreach (var document in documents)
            {
                var key = Evaluate(spec["_id"], document) ?? BsonNull.Value;
                if (!groups.TryGetValue(key, out var group))
                {
                    groups[key] = group = new BsonDocument("_id", key);
                }
                foreach (var field in spec.Where(field => field.Name != "_id"))
                {
                    var accumulator = field.Value.AsBsonDocument.GetElement(0);
                    // Only $sum is accepted here; MongoDB also offers $avg, $min, $max, $first and
                    // $push.
                    if (accumulator.Name != "$sum")
                    {
                        throw new NotSupportedException($"unknown accumulator {accumulator.Name}");
                    }
                    group[field.Name] = Sum(group.GetValue(field.Name, 0), Evaluate(accumulator.Value, document));
                }
            }
            return groups.Values;
        }

        // Non-numbers count as nothing; integers stay integers while they fit.
        private static BsonValue Sum(BsonValue total, BsonValue value)
        {
            if (value == null || !value.IsNumeric)
            {
                return total;
            }
            if (!(total.IsInt32 || total.IsInt64) || !(value.IsInt32 || value.IsInt64))
            {
                return total.ToDouble() + value.ToDouble();
            }
            var sum = total.ToInt64() + value.ToInt64();
            return sum >= int.MinValue && sum <= int.MaxValue ? (BsonValue)(int)sum : sum;
        }

        private static BsonDocument Project(BsonDocument document, BsonDocument spec)
        {
            bool Flag(BsonValue value, bool on) => (value.IsNumeric || value.IsBoolean) && value.ToBoolean() == on;
            if (spec.All(field => Flag(field.Value, false)))
            {
                return new BsonDocument(document.Where(element => !spec.Contains(element.Name)));
            }
            var result = new BsonDocument();
            if (!spec.Contains("_id") && document.Contains("_id"))
            {
                result.Add("_id", document["_id"]);
            }
            foreach (var field in spec.Where(field => !Flag(field.Value, false)))
            {
                var value = Flag(field.Value, true) ? Get(document, field.Name) : Evaluate(field.Value, document);
                if (value != null)
                {
                    // A dotted name is stored as one top-level field whose name contains the dots,
                    // whereas MongoDB builds nested documents for it.
                    result[field.Name] = value;
                }
            }
            return result;
        }
    }
}
