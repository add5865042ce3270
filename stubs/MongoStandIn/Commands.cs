/*
 * Part of the stand-in for a MongoDB server (see Server.cs): runs the commands that the driver
 * sends, against collections of BsonDocument held in memory, one lock over them all.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoStandIn
{
    public sealed class Commands
    {
        private readonly Dictionary<string, List<BsonDocument>> _collections = new Dictionary<string, List<BsonDocument>>();

        /// <summary>Runs one command and gives its reply as BSON.</summary>
        public byte[] Run(BsonDocument command, int connectionId)
        {
            lock (_collections)
            {
                try
                {
                    return Execute(command, connectionId).Add("ok", 1).ToBson();
                }
                catch (Exception e)
                {
                    return new BsonDocument { { "ok", 0 }, { "errmsg", e.Message }, { "code", e is NotSupportedException ? 59 : 2 } }.ToBson();
                }
            }
        }

        private BsonDocument Execute(BsonDocument command, int connectionId)
        {
            var name = command.GetElement(0).Name;
            var ns = command.GetValue("$db", "admin") + "." + command[0];
            if (!_collections.TryGetValue(ns, out var collection))
            {
                collection = new List<BsonDocument>();
            }
            switch (name)
            {
                case "hello":
                case "isMaster":
                case "ismaster":
                    return new BsonDocument
                    {
                        { "ismaster", true }, { "isWritablePrimary", true }, { "helloOk", true },
                        { "maxBsonObjectSize", 16777216 }, { "maxMessageSizeBytes", 48000000 }, { "maxWriteBatchSize", 100000 },
                        { "localTime", DateTime.UtcNow }, { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "connectionId", connectionId }
                    };
                case "ping":
                case "buildInfo":
                case "endSessions":
                case "killCursors":
                    return new BsonDocument();
                case "insert":
                    _collections[ns] = collection;
                    return Insert(collection, command["documents"].AsBsonArray, command.GetValue("ordered", true).ToBoolean());
                case "update":
                    _collections[ns] = collection;
                    return Update(collection, command["updates"].AsBsonArray);
                case "delete":
                    return new BsonDocument("n", command["deletes"].AsBsonArray.Sum(spec => Remove(collection, spec["q"].AsBsonDocument, spec["limit"].ToInt32() == 1)));
                case "findAndModify":
                    _collections[ns] = collection;
                    return FindAndModify(collection, command);
                case "find":
                    var found = Query.Sort(collection.Where(document => Query.Matches(document, command.GetValue("filter", new BsonDocument()).AsBsonDocument)), command.GetValue("sort", null))
                        .Skip(command.GetValue("skip", 0).ToInt32());
                    var limit = Math.Abs(command.GetValue("limit", 0).ToInt64());
                    return Cursor(ns, limit == 0 ? found : found.Take((int)limit));
                case "count":
                    var count = collection.Count(document => Query.Matches(document, command.GetValue("query", new BsonDocument()).AsBsonDocument)) - command.GetValue("skip", 0).ToInt64();
                    var countLimit = command.GetValue("limit", 0).ToInt64();
                    return new BsonDocument("n", Math.Max(0, countLimit == 0 ? count : Math.Min(count, Math.Abs(countLimit))));
                case "aggregate":
                    return Cursor(ns, Query.Aggregate(collection, command["pipeline"].AsBsonArray));
                default:
                    throw new NotSupportedException($"no such command: '{name}'");
            }
        }

        private static BsonDocument Cursor(string ns, IEnumerable<BsonDocument> documents)
        {
            return new BsonDocument("cursor", new BsonDocument { { "firstBatch", new BsonArray(documents) }, { "id", 0L }, { "ns", ns } });
        }

        private static BsonDocument Insert(List<BsonDocument> collection, BsonArray documents, bool ordered)
        {
            var errors = new BsonArray();
            var inserted = 0;
            for (var index = 0; index < documents.Count && !(ordered && errors.Count > 0); index++)
            {
                var document = documents[index].AsBsonDocument;
                if (!document.Contains("_id"))
                {
                    document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                }
                if (collection.Any(stored => stored["_id"].Equals(document["_id"])))
                {
                    errors.Add(new BsonDocument { { "index", index }, { "code", 11000 }, { "errmsg", $"E11000 duplicate key error, dup key: {{ _id: {document["_id"]} }}" } });
                    continue;
                }
                collection.Add(document);
                inserted++;
            }
            var reply = new BsonDocument("n", inserted);
            return errors.Count > 0 ? reply.Add("writeErrors", errors) : reply;
        }

        private static BsonDocument Update(List<BsonDocument> collection, BsonArray updates)
        {
            int matched = 0, modified = 0;
            var upserted = new BsonArray();
            for (var index = 0; index < updates.Count; index++)
            {
                var spec = updates[index].AsBsonDocument;
                var query = spec["q"].AsBsonDocument;
                var targets = collection.Where(document => Query.Matches(document, query)).Take(spec.GetValue("multi", false).ToBoolean() ? int.MaxValue : 1).ToList();
                foreach (var target in targets)
                {
                    modified += Replace(collection, target, spec["u"].AsBsonDocument).Equals(target) ? 0 : 1;
                }
                matched += targets.Count;
                if (targets.Count == 0 && spec.GetValue("upsert", false).ToBoolean())
                {
                    upserted.Add(new BsonDocument { { "index", index }, { "_id", Upsert(collection, query, spec["u"].AsBsonDocument)["_id"] } });
                }
            }
            var reply = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified } };
            return upserted.Count > 0 ? reply.Add("upserted", upserted) : reply;
        }

        private static BsonDocument FindAndModify(List<BsonDocument> collection, BsonDocument command)
        {
            var query = command.GetValue("query", new BsonDocument()).AsBsonDocument;
            var target = Query.Sort(collection.Where(document => Query.Matches(document, query)), command.GetValue("sort", null)).FirstOrDefault();
            var returnNew = command.GetValue("new", false).ToBoolean();
            var lastError = new BsonDocument("n", target == null ? 0 : 1);
            BsonDocument value = target;
            if (command.GetValue("remove", false).ToBoolean())
            {
                collection.Remove(target);
            }
            else if (target != null)
            {
                var replaced = Replace(collection, target, command["update"].AsBsonDocument);
                value = returnNew ? replaced : target;
                lastError.Add("updatedExisting", true);
            }
            else
            {
                lastError.Add("updatedExisting", false);
                if (command.GetValue("upsert", false).ToBoolean())
                {
                    var inserted = Upsert(collection, query, command["update"].AsBsonDocument);
                    lastError.Set("n", 1).Add("upserted", inserted["_id"]);
                    value = returnNew ? inserted : null;
                }
            }
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", (BsonValue)value ?? BsonNull.Value } };
        }

        /// <summary>Removes the matching documents, or only the first of them; gives how many.</summary>
        private static int Remove(List<BsonDocument> collection, BsonDocument query, bool justOne)
        {
            if (!justOne)
            {
                return collection.RemoveAll(document => Query.Matches(document, query));
            }
            var index = collection.FindIndex(document => Query.Matches(document, query));
            if (index >= 0)
            {
                collection.RemoveAt(index);
            }
            return index >= 0 ? 1 : 0;
        }

        /// <summary>Puts the replacement in the target's place, keeping the target's _id.</summary>
        private static BsonDocument Replace(List<BsonDocument> collection, BsonDocument target, BsonDocument replacement)
        {
            var document = WithId(target["_id"], replacement);
            collection[collection.FindIndex(stored => ReferenceEquals(stored, target))] = document;
            return document;
        }

        /// <summary>Inserts the replacement, its _id taken from it, else from an equality on _id in the query, else new.</summary>
        private static BsonDocument Upsert(List<BsonDocument> collection, BsonDocument query, BsonDocument replacement)
        {
            var id = replacement.GetValue("_id", null)
                ?? (query.TryGetValue("_id", out var queried) && !(queried is BsonDocument) ? queried : ObjectId.GenerateNewId());
            var document = WithId(id, replacement);
            collection.Add(document);
            return document;
        }

        private static BsonDocument WithId(BsonValue id, BsonDocument replacement)
        {
            if (replacement.Names.Any(name => name.StartsWith("$")))
            {
                throw new NotSupportedException("update operators are not supported; send a replacement document");
            }
            return new BsonDocument("_id", id).AddRange(replacement.Where(element => element.Name != "_id"));
        }
    }
}
