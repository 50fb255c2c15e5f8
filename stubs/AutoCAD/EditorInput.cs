// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.EditorInput): the command line. Each prompt
// writes its message to the document's output and reads one line of its input; end of input cancels.
using System.Globalization;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus
    {
        OK = 5100,
        Error = -5001,
        Cancel = -5002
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
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }

        /// <summary>
        /// There are no allowed classes here, so no entity is rejected.
        /// </summary>
        public void SetRejectMessage(string message)
        {
        }
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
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
                // Only these four group codes are accepted here. AutoCAD selection filters also
                // take many other DXF codes and the -4 conditional operators such as <OR and <AND,
                // which make this constructor throw.
                if (tv.TypeCode != (int)DxfCode.Start && tv.TypeCode != (int)DxfCode.LayerName && tv.TypeCode != (int)DxfCode.Color && tv.TypeCode != (int)DxfCode.ExtendedDataRegAppName)
                {
                    throw new NotSupportedException($"Selection filter code {tv.TypeCode} is not supported by this stand-in.");
                }
            }
        }

        internal bool Matches(Entity entity) => _values.All(tv => tv.TypeCode switch
        {
            (int)DxfCode.Start => WildcardMatch(entity.DxfName, tv.Value as string),
            (int)DxfCode.LayerName => WildcardMatch(entity.Layer, tv.Value as string),
            (int)DxfCode.Color => entity.ColorIndex == Convert.ToInt16(tv.Value, CultureInfo.InvariantCulture),
            _ => ((tv.Value as string) ?? string.Empty).Split(',').Any(app => entity.GetXDataForApplication(app.Trim()) != null)
        });

        /// <summary>
        /// Only * and ? act as wildcards in this stub. AutoCAD's filter patterns also give meaning
        /// to characters such as #, @, ~ and brackets, which are matched literally here because
        /// Regex.Escape leaves them inert.
        /// </summary>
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

        public void WriteMessage(string message) => _document.Write(message);

        private string Ask(string message)
        {
            _document.Write(message);
            return _document.Input.ReadLine();
        }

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

        /// <summary>
        /// A number; anything else is an Error.
        /// </summary>
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            string line = Ask(options.Message)?.Trim();
            if (line == null)
            {
                return new PromptDoubleResult(PromptStatus.Cancel, 0, string.Empty);
            }
            // This stub returns Error at once on text that is not a number. AutoCAD's GetDouble
            // instead writes its complaint and prompts again until it gets a number or a cancel.
            if (!double.TryParse(line, NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                _document.Write("\nRequires a valid number.");
                return new PromptDoubleResult(PromptStatus.Error, 0, line);
            }
            return new PromptDoubleResult(PromptStatus.OK, value, line);
        }

        /// <summary>
        /// A handle or `last`; an unknown handle is an Error.
        /// </summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            string line = Ask(options.Message)?.Trim();
            if (line == null)
            {
                return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, string.Empty);
            }
            var ids = Pick(line);
            if (ids.Count != 1)
            {
                _document.Write("\nNothing selected.");
                return new PromptEntityResult(PromptStatus.Error, ObjectId.Null, line);
            }
            return new PromptEntityResult(PromptStatus.OK, ids[0], line);
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);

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
