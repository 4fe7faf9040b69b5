// Stand-in for a MongoDB server (none can be had on these machines): a small wire-protocol server
// that keeps its databases in memory and does the real work for the commands the back end's
// MongoDB.Driver calls send (hello, find/getMore/killCursors, insert, update) with the query,
// update and projection operators they use, refusing as the server does a changed or repeated
// `_id` and an array operator on a field that holds no array. Each database starts with the seed
// file's reference data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;

namespace StandIns
{
    /// <summary>
    /// Serves the MongoDB wire protocol on a loopback port from in-memory state. An accept loop
    /// hands each connection to Serve, which reads one 16-byte header and its body at a time and
    /// passes OP_QUERY and OP_MSG frames to their handlers. Both handlers decode the command
    /// document and send it through Execute, which runs every command under a single lock, so the
    /// per-database collections and the open cursors are touched by one request at a time. Find
    /// queues the matching, sorted and projected documents and leaves any remainder as a cursor for
    /// GetMore. Writes store copies of the documents and report refusals in writeErrors.
    /// </summary>
    public sealed class MongoStandIn : IDisposable
    {
        private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;

        private readonly TcpListener _listener;
        private readonly BsonDocument _seed;
        private readonly object _lock = new object();
        private readonly Dictionary<string, Dictionary<string, List<BsonDocument>>> _databases = new Dictionary<string, Dictionary<string, List<BsonDocument>>>();
        private readonly Dictionary<long, (string Ns, Queue<BsonDocument> Docs)> _cursors = new Dictionary<long, (string, Queue<BsonDocument>)>();
        private long _nextCursor = 1;
        private int _nextRequest = 1;

        public MongoStandIn(int port, string seedFile)
        {
            _seed = seedFile != null && File.Exists(seedFile) ? BsonDocument.Parse(File.ReadAllText(seedFile)) : new BsonDocument();
            _listener = new TcpListener(IPAddress.Loopback, port);
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public MongoStandIn Start()
        {
            _listener.Start();
            Task.Run(AcceptLoop);
            return this;
        }

        public void Dispose() => _listener.Stop();

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        private async Task Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        var header = await ReadExactly(stream, 16);
                        if (header == null) return;
                        int length = BitConverter.ToInt32(header, 0), requestId = BitConverter.ToInt32(header, 4), opCode = BitConverter.ToInt32(header, 12);
                        var body = await ReadExactly(stream, length - 16);
                        if (body == null) return;
                        byte[] reply = opCode == OpQuery ? HandleQuery(body, requestId) : opCode == OpMsg ? HandleMsg(body, requestId) : null;
                        if (reply == null) return;
                        await stream.WriteAsync(reply, 0, reply.Length);
                    }
                }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        private static async Task<byte[]> ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0; read < count;)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }

        // OP_QUERY is only used by the driver for its first handshake.
        private byte[] HandleQuery(byte[] body, int requestId)
        {
            int pos = 4;
            while (body[pos] != 0) pos++;
            var query = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(pos + 9).ToArray());
            var command = query.Contains("$query") ? query["$query"].AsBsonDocument : query;
            var result = Execute("admin", command).ToBson();
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(16 + 20 + result.Length); w.Write(_nextRequest++); w.Write(requestId); w.Write(OpReply);
            w.Write(0); w.Write(0L); w.Write(0); w.Write(1); w.Write(result);
            return ms.ToArray();
        }

        private byte[] HandleMsg(byte[] body, int requestId)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            int end = body.Length - ((flags & 1) != 0 ? 4 : 0);
            BsonDocument command = null;
            for (int pos = 4; pos < end;)
            {
                byte kind = body[pos++];
                int size = BitConverter.ToInt32(body, pos);
                if (kind == 0)
                    command = BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(pos, size).ToArray());
                else
                {
                    int p = pos + 4;
                    int nameStart = p;
                    while (body[p] != 0) p++;
                    var name = System.Text.Encoding.UTF8.GetString(body, nameStart, p - nameStart);
                    var docs = new BsonArray();
                    for (p++; p < pos + size;)
                    {
                        int docSize = BitConverter.ToInt32(body, p);
                        docs.Add(BsonSerializer.Deserialize<BsonDocument>(body.AsSpan(p, docSize).ToArray()));
                        p += docSize;
                    }
                    command ??= new BsonDocument();
                    command[name] = docs;
                }
                pos += size;
            }
            if ((flags & 2) != 0)
            {
                Execute(command["$db"].AsString, command);
                return Array.Empty<byte>();
            }
            var result = Execute(command["$db"].AsString, command).ToBson();
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            w.Write(16 + 5 + result.Length); w.Write(_nextRequest++); w.Write(requestId); w.Write(OpMsg);
            w.Write(0); w.Write((byte)0); w.Write(result);
            return ms.ToArray();
        }

        private BsonDocument Execute(string db, BsonDocument command)
        {
            var name = command.GetElement(0).Name;
            try
            {
                lock (_lock)
                {
                    switch (name.ToLowerInvariant())
                    {
                        case "hello":
                        case "ismaster":
                            return new BsonDocument
                            {
                                { "helloOk", true }, { "ismaster", true }, { "isWritablePrimary", true },
                                { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48000000 },
                                { "maxWriteBatchSize", 100000 }, { "localTime", DateTime.UtcNow },
                                { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", 1 },
                                { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 }
                            };
                        case "ping":
                        case "endsessions":
                            return new BsonDocument("ok", 1.0);
                        case "find":
                            return Find(db, command);
                        case "getmore":
                            return GetMore(command);
                        case "killcursors":
                            // Every requested id is reported in cursorsKilled, even one that was
                            // not open; the server lists those under cursorsNotFound instead.
                            foreach (var id in command["cursors"].AsBsonArray) _cursors.Remove(id.ToInt64());
                            return new BsonDocument { { "cursorsKilled", command["cursors"] }, { "ok", 1.0 } };
                        case "insert":
                            return Insert(db, command);
                        case "update":
                            return Update(db, command);
                        default:
                            throw new NotSupportedException("command " + name + " is not supported by the stand-in");
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[mongo stand-in] " + name + " failed: " + ex.Message);
                // Every failure, an unknown command included, comes back as code 2 BadValue; the
                // server answers an unknown command with code 59 CommandNotFound.
                return new BsonDocument { { "ok", 0.0 }, { "errmsg", ex.Message }, { "code", 2 }, { "codeName", "BadValue" } };
            }
        }

        private List<BsonDocument> Collection(string db, string name)
        {
            if (!_databases.TryGetValue(db, out var collections))
            {
                collections = new Dictionary<string, List<BsonDocument>>();
                foreach (var seeded in _seed)
                    collections[seeded.Name] = seeded.Value.AsBsonArray.Select(d => AddId(d.AsBsonDocument.DeepClone().AsBsonDocument)).ToList();
                _databases[db] = collections;
            }
            if (!collections.TryGetValue(name, out var docs))
                collections[name] = docs = new List<BsonDocument>();
            return docs;
        }

        private static BsonDocument AddId(BsonDocument doc)
        {
            if (!doc.Contains("_id"))
                doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            return doc;
        }

        private BsonDocument Find(string db, BsonDocument command)
        {
            var collection = command["find"].AsString;
            var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
            IEnumerable<BsonDocument> docs = Collection(db, collection).Where(d => Matches(d, filter)).ToList();
            if (command.TryGetValue("sort", out var sort))
                docs = docs.OrderBy(d => d, Comparer<BsonDocument>.Create((a, b) => CompareBySort(a, b, sort.AsBsonDocument)));
            if (command.TryGetValue("limit", out var limit) && limit.ToInt32() != 0) docs = docs.Take(Math.Abs(limit.ToInt32()));
            var projection = command.GetValue("projection", null)?.AsBsonDocument;
            var results = new Queue<BsonDocument>(docs.Select(d => Project(d, projection)));
            bool single = command.GetValue("singleBatch", false).ToBoolean();
            int batch = command.TryGetValue("batchSize", out var size) && size.ToInt32() > 0 ? size.ToInt32() : int.MaxValue;
            return CursorReply(db + "." + collection, results, single ? int.MaxValue : batch, "firstBatch");
        }

        private BsonDocument GetMore(BsonDocument command)
        {
            long id = command["getMore"].ToInt64();
            if (!_cursors.TryGetValue(id, out var cursor))
                throw new InvalidOperationException("cursor id " + id + " not found");
            // The cursor is dropped here, and if documents remain, CursorReply registers them
            // under a fresh id; the server keeps one id for the whole life of a cursor.
            _cursors.Remove(id);
            int batch = command.TryGetValue("batchSize", out var size) && size.ToInt32() > 0 ? size.ToInt32() : int.MaxValue;
            return CursorReply(cursor.Ns, cursor.Docs, batch, "nextBatch");
        }

        private BsonDocument CursorReply(string ns, Queue<BsonDocument> docs, int batchSize, string batchName)
        {
            var batch = new BsonArray();
            while (docs.Count > 0 && batch.Count < batchSize) batch.Add(docs.Dequeue());
            long id = 0;
            if (docs.Count > 0)
            {
                id = _nextCursor++;
                _cursors[id] = (ns, docs);
            }
            return new BsonDocument { { "cursor", new BsonDocument { { batchName, batch }, { "id", id }, { "ns", ns } } }, { "ok", 1.0 } };
        }

        /// <summary>
        /// A write the server refuses: answered in the reply's writeErrors, and the batch stops there.
        /// </summary>
        private sealed class WriteError : Exception
        {
            public WriteError(int code, string message) : base(message) => Code = code;
            public int Code { get; }
        }

        private static BsonDocument Reply(int n, int index, WriteError error)
        {
            var reply = new BsonDocument { { "n", n }, { "ok", 1.0 } };
            if (error != null)
                reply["writeErrors"] = new BsonArray { new BsonDocument { { "index", index }, { "code", error.Code }, { "errmsg", error.Message } } };
            return reply;
        }

        private static void AddUnique(List<BsonDocument> docs, BsonDocument doc)
        {
            AddId(doc);
            if (docs.Any(d => d["_id"].Equals(doc["_id"])))
                throw new WriteError(11000, "E11000 duplicate key error index: _id_ dup key: { _id: " + doc["_id"].ToJson() + " }");
            docs.Add(doc);
        }

        private BsonDocument Insert(string db, BsonDocument command)
        {
            var docs = Collection(db, command["insert"].AsString);
            int n = 0;
            // Insert and Update both ignore the command's ordered field and stop at the first
            // refused document; the server goes on with the rest of the batch when ordered is
            // false.
            try
            {
                foreach (var doc in command["documents"].AsBsonArray)
                {
                    AddUnique(docs, doc.AsBsonDocument.DeepClone().AsBsonDocument);
                    n++;
                }
            }
            catch (WriteError e)
            {
                return Reply(n, n, e);
            }
            return Reply(n, n, null);
        }

        private BsonDocument Update(string db, BsonDocument command)
        {
            var docs = Collection(db, command["update"].AsString);
            int n = 0, modified = 0, index = 0;
            var upserted = new BsonArray();
            WriteError error = null;
            foreach (var update in command["updates"].AsBsonArray.Select(u => u.AsBsonDocument))
            {
                var query = update["q"].AsBsonDocument;
                var change = update["u"].AsBsonDocument;
                var matched = docs.Where(d => Matches(d, query)).ToList();
                if (!update.GetValue("multi", false).ToBoolean()) matched = matched.Take(1).ToList();
                try
                {
                    foreach (var doc in matched)
                    {
                        var after = doc.DeepClone().AsBsonDocument;
                        ApplyUpdate(after, change, false);
                        n++;
                        if (after.Equals(doc)) continue;
                        docs[docs.FindIndex(d => ReferenceEquals(d, doc))] = after;
                        modified++;
                    }
                    if (matched.Count == 0 && update.GetValue("upsert", false).ToBoolean())
                    {
                        var doc = new BsonDocument();
                        foreach (var element in query)
                            if (!element.Name.StartsWith("$") && !(element.Value is BsonDocument d && d.ElementCount > 0 && d.GetElement(0).Name.StartsWith("$")))
                                SetPath(doc, element.Name, element.Value);
                        ApplyUpdate(doc, change, true);
                        AddUnique(docs, doc);
                        upserted.Add(new BsonDocument { { "index", index }, { "_id", doc["_id"] } });
                        n++;
                    }
                }
                catch (WriteError e)
                {
                    error = e;
                    break;
                }
                index++;
            }
            var reply = Reply(n, index, error).Add("nModified", modified);
            if (upserted.Count > 0) reply["upserted"] = upserted;
            return reply;
        }

        private static void ApplyUpdate(BsonDocument doc, BsonDocument change, bool inserting)
        {
            if (change.ElementCount == 0 || !change.GetElement(0).Name.StartsWith("$"))
            {
                var id = doc.GetValue("_id", null);
                if (id != null && change.Contains("_id") && !change["_id"].Equals(id))
                    throw new WriteError(66, "After applying the update, the (immutable) field '_id' was found to have been altered to _id: " + change["_id"].ToJson());
                doc.Clear();
                if (id != null) doc["_id"] = id;
                foreach (var element in change) doc[element.Name] = element.Value;
                return;
            }
            foreach (var op in change)
            {
                foreach (var field in op.Value.AsBsonDocument)
                {
                    switch (op.Name)
                    {
                        case "$set":
                            SetPath(doc, field.Name, field.Value);
                            break;
                        case "$setOnInsert":
                            if (inserting) SetPath(doc, field.Name, field.Value);
                            break;
                        case "$addToSet":
                            var array = ArrayAt(doc, field.Name, op.Name);
                            var values = field.Value is BsonDocument each && each.Contains("$each") ? each["$each"].AsBsonArray : new BsonArray { field.Value };
                            foreach (var value in values) if (!array.Contains(value)) array.Add(value);
                            break;
                        case "$pull":
                            var pulled = ArrayAt(doc, field.Name, op.Name);
                            // A plain document given to $pull must equal an array element exactly
                            // here, while the server treats it as a query on the fields of
                            // document elements.
                            var condition = field.Value is BsonDocument c && c.ElementCount > 0 && c.GetElement(0).Name.StartsWith("$") ? c : new BsonDocument("$eq", field.Value);
                            foreach (var value in pulled.Where(v => MatchesOperators(new[] { v }, condition)).ToList()) pulled.Remove(value);
                            break;
                        case "$pullAll":
                            var from = ArrayAt(doc, field.Name, op.Name);
                            foreach (var value in field.Value.AsBsonArray) while (from.Remove(value)) { }
                            break;
                        // $inc, $push, $unset and the other update operators are refused here,
                        // though the server supports them.
                        default:
                            throw new NotSupportedException("update operator " + op.Name + " is not supported by the stand-in");
                    }
                }
            }
        }

        /// <summary>
        /// The array an array operator works on: a missing field is created by $addToSet and left
        /// alone by the others; any other value is refused.
        /// </summary>
        private static BsonArray ArrayAt(BsonDocument doc, string path, string op)
        {
            var value = GetPath(doc, path).FirstOrDefault();
            if (value is BsonArray array) return array;
            if (value != null)
                throw new WriteError(2, $"Cannot apply {op} to non-array field. Field named '{path}' has non-array type {value.BsonType.ToString().ToLowerInvariant()}");
            array = new BsonArray();
            if (op == "$addToSet") SetPath(doc, path, array);
            return array;
        }

        private static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            var parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
            {
                if (!(doc.GetValue(parts[i], null) is BsonDocument next))
                    doc[parts[i]] = next = new BsonDocument();
                doc = next;
            }
            doc[parts[^1]] = value;
        }

        private static void RemovePath(BsonDocument doc, string path)
        {
            var parts = path.Split('.');
            for (int i = 0; i < parts.Length - 1; i++)
                if (!(doc.GetValue(parts[i], null) is BsonDocument next)) return; else doc = next;
            doc.Remove(parts[^1]);
        }

        /// <summary>
        /// The values a dotted path reaches, looking into the elements of arrays on the way.
        /// </summary>
        private static List<BsonValue> GetPath(BsonValue value, string path)
        {
            var current = new List<BsonValue> { value };
            foreach (var part in path.Split('.'))
            {
                var next = new List<BsonValue>();
                foreach (var item in current)
                {
                    if (item is BsonDocument d && d.TryGetValue(part, out var v)) next.Add(v);
                    else if (item is BsonArray a)
                        foreach (var element in a)
                            if (element is BsonDocument ed && ed.TryGetValue(part, out var ev)) next.Add(ev);
                }
                current = next;
            }
            return current;
        }

        private static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                switch (element.Name)
                {
                    case "$and":
                        if (!element.Value.AsBsonArray.All(f => Matches(doc, f.AsBsonDocument))) return false;
                        break;
                    case "$or":
                        if (!element.Value.AsBsonArray.Any(f => Matches(doc, f.AsBsonDocument))) return false;
                        break;
                    default:
                        if (element.Name.StartsWith("$"))
                            throw new NotSupportedException("query operator " + element.Name + " is not supported by the stand-in");
                        var values = GetPath(doc, element.Name);
                        var condition = element.Value is BsonDocument c && c.ElementCount > 0 && c.GetElement(0).Name.StartsWith("$")
                            ? c : new BsonDocument("$eq", element.Value);
                        if (!MatchesOperators(values, condition)) return false;
                        break;
                }
            }
            return true;
        }

        private static bool MatchesOperators(IEnumerable<BsonValue> values, BsonDocument condition)
        {
            var list = values.ToList();
            // An array matches by itself or through any of its elements.
            var candidates = list.Concat(list.OfType<BsonArray>().SelectMany(a => a)).ToList();
            foreach (var op in condition)
            {
                bool ok;
                switch (op.Name)
                {
                    case "$eq": ok = EqualsAny(list, candidates, op.Value); break;
                    case "$ne": ok = !EqualsAny(list, candidates, op.Value); break;
                    case "$in": ok = op.Value.AsBsonArray.Any(v => EqualsAny(list, candidates, v)); break;
                    // Operators such as $gt, $lt, $exists or $regex are refused here, though the
                    // server supports them.
                    default:
                        throw new NotSupportedException("query operator " + op.Name + " is not supported by the stand-in");
                }
                if (!ok) return false;
            }
            return true;
        }

        private static bool EqualsAny(List<BsonValue> values, List<BsonValue> candidates, BsonValue expected)
        {
            if (expected.IsBsonNull)
                return values.Count == 0 || candidates.Any(v => v.IsBsonNull);
            if (expected is BsonRegularExpression regex)
                return candidates.Any(v => v.IsString && RegexMatch(v.AsString, regex));
            return candidates.Any(v => SameKind(v, expected) && Compare(v, expected) == 0);
        }

        private static bool RegexMatch(string value, BsonRegularExpression regex)
        {
            var options = RegexOptions.None;
            foreach (var c in regex.Options)
                options |= c == 'i' ? RegexOptions.IgnoreCase : c == 'm' ? RegexOptions.Multiline : c == 's' ? RegexOptions.Singleline : c == 'x' ? RegexOptions.IgnorePatternWhitespace : RegexOptions.None;
            return Regex.IsMatch(value, regex.Pattern, options);
        }

        private static int TypeOrder(BsonValue v) => v.BsonType switch
        {
            BsonType.Null => 1,
            BsonType.Int32 or BsonType.Int64 or BsonType.Double or BsonType.Decimal128 => 2,
            BsonType.String or BsonType.Symbol => 3,
            BsonType.Document => 4,
            BsonType.Array => 5,
            BsonType.Binary => 6,
            BsonType.ObjectId => 7,
            BsonType.Boolean => 8,
            BsonType.DateTime => 9,
            BsonType.Timestamp => 10,
            _ => 11
        };

        private static bool SameKind(BsonValue a, BsonValue b) => TypeOrder(a) == TypeOrder(b);

        private static int Compare(BsonValue a, BsonValue b)
        {
            int order = TypeOrder(a).CompareTo(TypeOrder(b));
            if (order != 0) return order;
            switch (TypeOrder(a))
            {
                case 1: return 0;
                case 2: return a.ToDouble().CompareTo(b.ToDouble());
                case 3: return string.CompareOrdinal(a.AsString, b.AsString);
                case 7: return a.AsObjectId.CompareTo(b.AsObjectId);
                case 8: return a.AsBoolean.CompareTo(b.AsBoolean);
                case 9: return a.ToUniversalTime().CompareTo(b.ToUniversalTime());
                default: return a.Equals(b) ? 0 : string.CompareOrdinal(a.ToString(), b.ToString());
            }
        }

        private static int CompareBySort(BsonDocument a, BsonDocument b, BsonDocument sort)
        {
            foreach (var key in sort)
            {
                var va = GetPath(a, key.Name).FirstOrDefault() ?? BsonNull.Value;
                var vb = GetPath(b, key.Name).FirstOrDefault() ?? BsonNull.Value;
                int c = Compare(va, vb) * (key.Value.ToInt32() < 0 ? -1 : 1);
                if (c != 0) return c;
            }
            return 0;
        }

        private static BsonDocument Project(BsonDocument doc, BsonDocument projection)
        {
            if (projection == null || projection.ElementCount == 0)
                return doc.DeepClone().AsBsonDocument;
            bool inclusion = projection.Any(p => p.Name != "_id" && (p.Value.IsString || (p.Value.IsNumeric || p.Value.IsBoolean) && p.Value.ToBoolean()));
            var result = inclusion ? new BsonDocument() : doc.DeepClone().AsBsonDocument;
            if (inclusion && doc.Contains("_id") && !(projection.Contains("_id") && !projection["_id"].ToBoolean()))
                result["_id"] = doc["_id"];
            foreach (var p in projection)
            {
                if (p.Value.IsString && p.Value.AsString.StartsWith("$"))
                {
                    var value = GetPath(doc, p.Value.AsString.Substring(1)).FirstOrDefault();
                    result[p.Name] = value ?? BsonNull.Value;
                }
                else if (inclusion && p.Value.ToBoolean())
                {
                    var value = GetPath(doc, p.Name).FirstOrDefault();
                    if (value != null) SetPath(result, p.Name, value);
                }
                else if (!inclusion || p.Name == "_id")
                    RemovePath(result, p.Name);
            }
            return result;
        }
    }
}
