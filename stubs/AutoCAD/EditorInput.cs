// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the command line. Each prompt
// writes its message to the document's output and reads one line of its input; end of input cancels.
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Modeless = 5027,
        OK = 5100,
        Error = -5001,
        Cancel = -5002,
        Keyword = -5005,
        Other = -5004
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }

        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = string.Empty;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }

        public double DefaultValue { get; set; }
        public bool UseDefaultValue { get; set; }
        public bool AllowNone { get; set; }
        public bool AllowNegative { get; set; } = true;
        public bool AllowZero { get; set; } = true;
    }

    public class PromptEntityOptions : PromptOptions
    {
        internal readonly List<(Type Type, bool ExactMatch)> AllowedClasses = new List<(Type, bool)>();
        internal string RejectMessage = string.Empty;

        public PromptEntityOptions(string message) : base(message) { }

        public bool AllowNone { get; set; }

        public void SetRejectMessage(string message) => RejectMessage = message;

        public void AddAllowedClass(Type type, bool exactMatch) => AllowedClasses.Add((type, exactMatch));
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, double value, string text) : base(status, text)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId id, string text) : base(status, text)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint => ObjectId.IsNull ? Point3d.Origin : ((Entity)ObjectId.Object).Points.FirstOrDefault();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id)
        {
            ObjectId = id;
        }

        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : System.Collections.IEnumerable
    {
        private readonly List<ObjectId> _ids;

        internal SelectionSet(List<ObjectId> ids)
        {
            _ids = ids;
        }

        public int Count => _ids.Count;
        public SelectedObject this[int index] => new SelectedObject(_ids[index]);
        public ObjectId[] GetObjectIds() => _ids.ToArray();
        public System.Collections.IEnumerator GetEnumerator() => _ids.Select(id => new SelectedObject(id)).GetEnumerator();
    }

    /// <summary>
    /// Conditions that must all hold: DXF type name (0), layer (8), colour index (62) or an
    /// application with XData on the entity (1001). Names may list comma-separated patterns with
    /// `*` and `?` wildcards, matched case-insensitively.
    /// </summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] _values;

        public SelectionFilter(TypedValue[] value)
        {
            _values = value;
            foreach (var tv in value)
            {
                if (tv.TypeCode != (int)DxfCode.Start && tv.TypeCode != (int)DxfCode.LayerName && tv.TypeCode != (int)DxfCode.Color && tv.TypeCode != (int)DxfCode.ExtendedDataRegAppName)
                {
                    throw new NotSupportedException($"Selection filter code {tv.TypeCode} is not supported by this stand-in.");
                }
            }
        }

        public TypedValue[] GetFilter() => _values;

        internal bool Matches(Entity entity) => _values.All(tv => tv.TypeCode switch
        {
            (int)DxfCode.Start => WildcardMatch(entity.DxfName, tv.Value as string),
            (int)DxfCode.LayerName => WildcardMatch(entity.Layer, tv.Value as string),
            (int)DxfCode.Color => entity.ColorIndex == Convert.ToInt16(tv.Value, CultureInfo.InvariantCulture),
            _ => ((tv.Value as string) ?? string.Empty).Split(',').Any(app => entity.GetXDataForApplication(app.Trim()) != null)
        });

        private static bool WildcardMatch(string text, string patterns) =>
            (patterns ?? string.Empty).Split(',').Any(p =>
                Regex.IsMatch(text ?? string.Empty, "^" + Regex.Escape(p.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase));
    }

    /// <summary>
    /// The document's command line.
    /// </summary>
    public sealed class Editor
    {
        private readonly Document _document;

        internal Editor(Document document)
        {
            _document = document;
        }

        public Document Document => _document;

        public void WriteMessage(string message) => _document.Write(message);

        public void WriteMessage(string format, params object[] parameter) => _document.Write(string.Format(format, parameter));

        private string Ask(string message)
        {
            _document.Write(message);
            return _document.Input.ReadLine();
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        /// <summary>
        /// An empty answer gives the default where UseDefaultValue is set; without AllowSpaces the
        /// answer ends at its first space.
        /// </summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            string line = Ask(options.UseDefaultValue && !string.IsNullOrEmpty(options.DefaultValue)
                ? $"{options.Message.TrimEnd().TrimEnd(':')} <{options.DefaultValue}>: " : options.Message);
            if (line == null)
            {
                return new PromptResult(PromptStatus.Cancel, string.Empty);
            }
            if (!options.AllowSpaces)
            {
                line = line.TrimStart();
                int space = line.IndexOf(' ');
                if (space >= 0)
                {
                    line = line.Substring(0, space);
                }
            }
            if (line.Length == 0 && options.UseDefaultValue)
            {
                line = options.DefaultValue ?? string.Empty;
            }
            return new PromptResult(PromptStatus.OK, line);
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        /// <summary>
        /// A number; an empty answer gives the default (or None where AllowNone); anything else is
        /// an Error.
        /// </summary>
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string line = Ask(options.Message)?.Trim();
            if (line == null)
            {
                return new PromptDoubleResult(PromptStatus.Cancel, 0, string.Empty);
            }
            if (line.Length == 0 && options.UseDefaultValue)
            {
                return new PromptDoubleResult(PromptStatus.OK, options.DefaultValue, line);
            }
            if (line.Length == 0 && options.AllowNone)
            {
                return new PromptDoubleResult(PromptStatus.None, 0, line);
            }
            if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
                || (!options.AllowNegative && value < 0) || (!options.AllowZero && value == 0))
            {
                _document.Write("\nRequires a valid number.");
                return new PromptDoubleResult(PromptStatus.Error, 0, line);
            }
            return new PromptDoubleResult(PromptStatus.OK, value, line);
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        /// <summary>
        /// A handle or `last`; an unknown handle, or an entity of a class not allowed, is an Error.
        /// </summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            string line = Ask(options.Message)?.Trim();
            if (line == null)
            {
                return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, string.Empty);
            }
            if (line.Length == 0 && options.AllowNone)
            {
                return new PromptEntityResult(PromptStatus.None, ObjectId.Null, line);
            }
            var ids = Pick(line);
            if (ids.Count != 1)
            {
                _document.Write("\nNothing selected.");
                return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, line);
            }
            var type = ids[0].Object.GetType();
            if (options.AllowedClasses.Count > 0 && !options.AllowedClasses.Any(c => c.ExactMatch ? c.Type == type : c.Type.IsAssignableFrom(type)))
            {
                _document.Write(options.RejectMessage);
                return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, line);
            }
            return new PromptEntityResult(PromptStatus.OK, ids[0], line);
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>
        /// One line: `all`, `last` or handles separated by spaces, kept where they match the
        /// filter; nothing left is an Error.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            string line = Ask(options.MessageForAdding ?? "\nSelect objects: ");
            if (line == null)
            {
                return new PromptSelectionResult(PromptStatus.Cancel, null);
            }
            return Select(Pick(line), filter);
        }

        private PromptSelectionResult Select(List<ObjectId> ids, SelectionFilter filter)
        {
            var kept = ids.Where(id => filter == null || filter.Matches((Entity)id.Object)).Distinct().ToList();
            return kept.Count == 0
                ? new PromptSelectionResult(PromptStatus.Error, null)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(kept));
        }

        /// <summary>
        /// The model-space entities a line names: `all`, `last` (the last one appended) or hex
        /// handles; unknown handles are passed over.
        /// </summary>
        private List<ObjectId> Pick(string line)
        {
            var db = _document.Database;
            var modelSpace = (BlockTableRecord)((BlockTable)db.BlockTableId.Object)[BlockTableRecord.ModelSpace].Object;
            var entities = modelSpace.Entities.ToList();
            var ids = new List<ObjectId>();
            foreach (string word in line.Split(new[] { ' ', ',', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (word.Equals("all", StringComparison.OrdinalIgnoreCase))
                {
                    ids.AddRange(entities.Select(e => e.ObjectId));
                }
                else if (word.Equals("last", StringComparison.OrdinalIgnoreCase))
                {
                    if (entities.Count > 0)
                    {
                        ids.Add(entities[entities.Count - 1].ObjectId);
                    }
                }
                else if (long.TryParse(word, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out long value)
                    && db.TryGetObjectId(new Handle(value), out var id) && !id.IsErased && id.Object.Owner == modelSpace)
                {
                    ids.Add(id);
                }
            }
            return ids;
        }
    }
}
