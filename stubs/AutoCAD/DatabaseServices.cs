// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing
// database with handles, symbol tables, summary info, transactions and XData result buffers.
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1
    }

    public enum DxfCode
    {
        Start = 0,
        LayerName = 8,
        Color = 62,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataReal = 1040
    }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable, IDisposable
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer() { }

        public ResultBuffer(params TypedValue[] values)
        {
            _values.AddRange(values);
        }

        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator GetEnumerator() => _values.GetEnumerator();

        /// <summary>
        /// Disposing does nothing in this stub; AutoCAD's ResultBuffer wraps a native result-buffer
        /// chain that Dispose frees.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public readonly struct Handle
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        /// <summary>
        /// Upper-case hex, as AutoCAD shows handles (e.g. "1A").
        /// </summary>
        public override string ToString() => Value.ToString("X");
    }

    /// <summary>
    /// Identifies a database-resident object; the default value is ObjectId.Null.
    /// </summary>
    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject obj)
        {
            Object = obj;
        }

        internal DBObject Object { get; }

        public static ObjectId Null => default;
        public bool IsNull => Object == null;
        public bool IsErased => Object != null && Object.IsErased;
        public Handle Handle => Object?.Handle ?? default;

        public bool Equals(ObjectId other) => ReferenceEquals(Object, other.Object);
        public override bool Equals(object obj) => obj is ObjectId id && Equals(id);
        public override int GetHashCode() => Object == null ? 0 : Object.GetHashCode();
    }

    public class ObjectIdCollection : Collection<ObjectId>
    {
        public ObjectIdCollection(ObjectId[] ids) : base(new List<ObjectId>(ids)) { }
    }

    public class DBObjectCollection : Collection<DBObject>
    {
    }

    /// <summary>
    /// Base of everything a database holds: handle, owner, erased state, XData.
    /// </summary>
    public abstract class DBObject : IDisposable
    {
        // XData per registered application, in the order the applications were first set.
        private readonly List<(string App, List<TypedValue> Values)> _xdata = new List<(string, List<TypedValue>)>();

        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; private set; }
        internal DBObject Owner { get; set; }

        /// <summary>
        /// The DXF type name, e.g. LWPOLYLINE.
        /// </summary>
        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        /// <summary>
        /// This stub has an empty body and keeps no open state, so an object got ForRead can be
        /// changed freely. AutoCAD throws eNotOpenForWrite when an object opened for read is
        /// modified, and UpgradeOpen is needed first.
        /// </summary>
        public void UpgradeOpen()
        {
        }

        /// <summary>
        /// All XData, each application's part starting with its 1001 name entry; null when none.
        /// Setting it replaces the parts of the applications it names (a name alone removes that
        /// part); on a database-resident object each name must be a registered application.
        /// </summary>
        public ResultBuffer XData
        {
            get
            {
                if (_xdata.Count == 0)
                {
                    return null;
                }
                var rb = new ResultBuffer();
                foreach (var part in _xdata)
                {
                    Append(rb, part.App, part.Values);
                }
                return rb;
            }
            set
            {
                if (value == null)
                {
                    return;
                }
                var parts = new List<(string App, List<TypedValue> Values)>();
                foreach (TypedValue tv in value)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        string app = tv.Value as string;
                        if (string.IsNullOrEmpty(app) || (Database != null && !Database.HasRegApp(app)))
                        {
                            throw new InvalidOperationException("eRegappIdNotFound");
                        }
                        parts.Add((app, new List<TypedValue>()));
                    }
                    else if (parts.Count == 0 || tv.TypeCode < 1000)
                    {
                        throw new InvalidOperationException("eBadDxfSequence");
                    }
                    else
                    {
                        parts[parts.Count - 1].Values.Add(tv);
                    }
                }
                foreach (var part in parts)
                {
                    _xdata.RemoveAll(p => string.Equals(p.App, part.App, StringComparison.OrdinalIgnoreCase));
                    if (part.Values.Count > 0)
                    {
                        _xdata.Add(part);
                    }
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            foreach (var part in _xdata)
            {
                if (string.Equals(part.App, applicationName, StringComparison.OrdinalIgnoreCase))
                {
                    var rb = new ResultBuffer();
                    Append(rb, part.App, part.Values);
                    return rb;
                }
            }
            return null;
        }

        private static void Append(ResultBuffer rb, string app, List<TypedValue> values)
        {
            rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app));
            foreach (var tv in values)
            {
                rb.Add(tv);
            }
        }

        /// <summary>
        /// Called when this object leaves its owner (its creating transaction was aborted).
        /// </summary>
        internal virtual void RemoveChild(DBObject child)
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;
        internal readonly List<Transaction> Transactions = new List<Transaction>();

        /// <summary>
        /// A new drawing: model and paper space, layer "0", the ACAD application.
        /// </summary>
        public Database()
        {
            // Only the block, layer and regapp tables are built here. An AutoCAD database also has
            // linetype, text style, dimension style, view and other tables, along with more
            // default records than these.
            TransactionManager = new TransactionManager(this);
            BlockTableId = AddTable(new BlockTable());
            LayerTableId = AddTable(new LayerTable());
            RegAppTableId = AddTable(new RegAppTable());
            var blocks = (BlockTable)BlockTableId.Object;
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            ((LayerTable)LayerTableId.Object).Add(new LayerTableRecord { Name = "0" });
            ((RegAppTable)RegAppTableId.Object).Add(new RegAppTableRecord { Name = "ACAD" });
        }

        public TransactionManager TransactionManager { get; }
        public ObjectId BlockTableId { get; }
        public ObjectId LayerTableId { get; }
        public ObjectId RegAppTableId { get; }
        public DatabaseSummaryInfo SummaryInfo { get; set; } = new DatabaseSummaryInfo(new OrderedDictionary());

        public bool TryGetObjectId(Handle handle, out ObjectId id)
        {
            id = _objects.TryGetValue(handle.Value, out var obj) ? obj.ObjectId : ObjectId.Null;
            return !id.IsNull;
        }

        private ObjectId AddTable(SymbolTable table)
        {
            Register(table, null);
            return table.ObjectId;
        }

        internal bool HasRegApp(string name) => ((RegAppTable)RegAppTableId.Object).Has(name);

        /// <summary>
        /// Makes obj resident with a new handle; the innermost open transaction takes it back if it
        /// is aborted.
        /// </summary>
        internal void Register(DBObject obj, DBObject owner)
        {
            if (obj.Database != null)
            {
                throw new InvalidOperationException("eAlreadyInDb");
            }
            obj.Database = this;
            obj.Owner = owner;
            obj.Handle = new Handle(_nextHandle++);
            _objects.Add(obj.Handle.Value, obj);
            if (Transactions.Count > 0)
            {
                Transactions[Transactions.Count - 1].Added.Add(obj);
            }
        }

        internal void Unregister(DBObject obj)
        {
            obj.Owner?.RemoveChild(obj);
            _objects.Remove(obj.Handle.Value);
            obj.Database = null;
            obj.Owner = null;
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database _database;

        internal TransactionManager(Database database)
        {
            _database = database;
        }

        public Transaction StartTransaction()
        {
            var tr = new Transaction(_database);
            _database.Transactions.Add(tr);
            return tr;
        }
    }

    /// <summary>
    /// Opens objects; objects added while it is the innermost transaction are removed again
    /// unless it is committed (a committed inner transaction hands them to the outer one).
    /// </summary>
    public class Transaction : IDisposable
    {
        private readonly Database _database;
        private bool _ended;
        internal readonly List<DBObject> Added = new List<DBObject>();

        internal Transaction(Database database)
        {
            _database = database;
        }

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased) => GetObject(id, mode, openErased, false);

        /// <summary>
        /// An entity on a locked layer opens for write only when forceOpenOnLockedLayer is set.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            if (_ended)
            {
                throw new InvalidOperationException("eNoActiveTransactions");
            }
            if (id.IsNull || id.Object.Database == null)
            {
                throw new InvalidOperationException("eNullObjectId");
            }
            if (id.IsErased && !openErased)
            {
                throw new InvalidOperationException("eWasErased");
            }
            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && id.Object is Entity entity
                && ((LayerTableRecord)((LayerTable)_database.LayerTableId.Object)[entity.Layer].Object).IsLocked)
            {
                throw new InvalidOperationException("eOnLockedLayer");
            }
            return id.Object;
        }

        /// <summary>
        /// Puts a new database-resident object under this transaction.
        /// </summary>
        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.Database == null)
            {
                throw new InvalidOperationException("eNotInDatabase");
            }
            foreach (var tr in _database.Transactions)
            {
                tr.Added.Remove(obj);
            }
            if (add)
            {
                Added.Add(obj);
            }
        }

        public void Commit()
        {
            End();
            int index = _database.Transactions.Count - 1;
            if (index >= 0)
            {
                _database.Transactions[index].Added.AddRange(Added);
            }
            Added.Clear();
        }

        /// <summary>
        /// Aborting here only takes back the objects added under this transaction, and changes made
        /// to opened objects' properties or XData stay. AutoCAD instead rolls back every change
        /// made through an aborted transaction.
        /// </summary>
        public void Abort()
        {
            End();
            for (int i = Added.Count - 1; i >= 0; i--)
            {
                if (Added[i].Database == _database)
                {
                    _database.Unregister(Added[i]);
                }
            }
            Added.Clear();
        }

        private void End()
        {
            if (_ended)
            {
                throw new InvalidOperationException("eNoActiveTransactions");
            }
            _ended = true;
            _database.Transactions.Remove(this);
        }

        public void Dispose()
        {
            if (!_ended)
            {
                Abort();
            }
        }
    }

    /// <summary>
    /// A table of named records (names are case-insensitive).
    /// </summary>
    public abstract class SymbolTable : DBObject
    {
        private readonly List<SymbolTableRecord> _records = new List<SymbolTableRecord>();

        public bool Has(string name) => Find(name) != null;

        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new InvalidOperationException("eKeyNotFound");

        public ObjectId Add(SymbolTableRecord record)
        {
            if (Database == null)
            {
                throw new InvalidOperationException("eNoDatabase");
            }
            if (string.IsNullOrEmpty(record.Name))
            {
                throw new InvalidOperationException("eInvalidInput");
            }
            if (Has(record.Name))
            {
                throw new InvalidOperationException("eDuplicateRecordName");
            }
            Database.Register(record, this);
            _records.Add(record);
            return record.ObjectId;
        }

        private SymbolTableRecord Find(string name) =>
            _records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        internal override void RemoveChild(DBObject child) => _records.Remove((SymbolTableRecord)child);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    /// <summary>
    /// A block (model space, paper space or a block definition); enumerates its entities' ids.
    /// </summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<Entity> _entities = new List<Entity>();

        public ObjectId AppendEntity(Entity entity)
        {
            if (Database == null)
            {
                throw new InvalidOperationException("eNoDatabase");
            }
            Database.Register(entity, this);
            _entities.Add(entity);
            return entity.ObjectId;
        }

        internal IEnumerable<Entity> Entities => _entities.Where(e => !e.IsErased);

        internal override void RemoveChild(DBObject child) => _entities.Remove((Entity)child);

        public IEnumerator GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);

        public bool IsLocked { get; set; }
    }

    public sealed class RegAppTable : SymbolTable
    {
    }

    public sealed class RegAppTableRecord : SymbolTableRecord
    {
    }

    /// <summary>
    /// The drawing's properties; custom properties are key/value strings in insertion order.
    /// </summary>
    public sealed class DatabaseSummaryInfo
    {
        internal readonly OrderedDictionary Custom;

        internal DatabaseSummaryInfo(OrderedDictionary custom)
        {
            Custom = custom;
        }

        public IDictionaryEnumerator CustomProperties => Copy(Custom).GetEnumerator();

        internal static OrderedDictionary Copy(IDictionary source)
        {
            var copy = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
            foreach (DictionaryEntry e in source)
            {
                copy[e.Key.ToString()] = e.Value?.ToString() ?? string.Empty;
            }
            return copy;
        }
    }

    public sealed class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            CustomPropertyTable = DatabaseSummaryInfo.Copy(info.Custom);
        }

        public IDictionary CustomPropertyTable { get; }

        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo(DatabaseSummaryInfo.Copy(CustomPropertyTable));
    }
}
