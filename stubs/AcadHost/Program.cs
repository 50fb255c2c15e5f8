// Stand-in for the AutoCAD program: one document on the console; loads plug-in DLLs (Initialize,
// [CommandMethod] registration, Idle), runs the strings they queue with SendStringToExecute, then
// runs commands read at the "Command: " prompt until end of input, and Terminates the plug-ins.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using CoreApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

var doc = new Document(new Database(), Console.In, Console.Out);
CoreApplication.DocumentManager.MdiActiveDocument = doc;
var host = new Host(doc);
foreach (string dll in args)
{
    host.Load(dll);
}
CoreApplication.RaiseIdle();
host.RunQueued();
while (true)
{
    doc.Editor.WriteMessage("\nCommand: ");
    string line = Console.In.ReadLine();
    if (line == null)
    {
        break;
    }
    if (line.Trim().Length > 0)
    {
        host.Run(line.Trim());
        host.RunQueued();
    }
}
host.Terminate();
doc.Editor.WriteMessage("\n");
return 0;

/// <summary>
/// The loaded plug-ins and the command table (command names are case-insensitive).
/// </summary>
internal sealed class Host
{
    private static readonly Regex NetLoad = new Regex("^\\(command\\s+\"_?\\.?NETLOAD\"\\s+\"((?:[^\"\\\\]|\\\\.)*)\"\\s*\\)$", RegexOptions.IgnoreCase);

    private readonly Document _doc;
    private readonly Dictionary<string, Action> _commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<Type, object> _commandObjects = new Dictionary<Type, object>();
    private readonly List<IExtensionApplication> _extensions = new List<IExtensionApplication>();
    private readonly HashSet<Assembly> _loaded = new HashSet<Assembly>();

    public Host(Document doc)
    {
        _doc = doc;
        _commands["PLINE"] = DrawPolyline;
    }

    /// <summary>
    /// Loads a DLL once: Initialize on each public IExtensionApplication, then its commands.
    /// </summary>
    public void Load(string path)
    {
        Assembly assembly;
        Type[] types;
        try
        {
            assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            if (!_loaded.Add(assembly))
            {
                return;
            }
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            // Types built on WPF or Windows Forms can't load here; the others still can.
            types = ex.Types.Where(t => t != null).ToArray();
        }
        catch (System.Exception ex)
        {
            _doc.Editor.WriteMessage($"\nCannot load assembly \"{path}\": {ex.Message}");
            return;
        }
        foreach (var type in types.Where(t => t.IsPublic && t.IsClass && !t.IsAbstract && typeof(IExtensionApplication).IsAssignableFrom(t)))
        {
            var extension = (IExtensionApplication)Activator.CreateInstance(type);
            _extensions.Add(extension);
            Guard(extension.Initialize);
        }
        foreach (var type in types)
        {
            MethodInfo[] methods;
            try
            {
                methods = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            }
            catch (System.Exception)
            {
                continue;
            }
            foreach (var method in methods)
            {
                foreach (var attribute in method.GetCustomAttributes<CommandMethodAttribute>())
                {
                    _commands[attribute.GlobalName] = () => method.Invoke(method.IsStatic ? null : CommandObject(type), null);
                }
            }
        }
    }

    private object CommandObject(Type type)
    {
        if (!_commandObjects.TryGetValue(type, out var instance))
        {
            instance = Activator.CreateInstance(type);
            _commandObjects[type] = instance;
        }
        return instance;
    }

    /// <summary>
    /// A NETLOAD expression loads its DLL (and raises Idle); anything else is a command name.
    /// </summary>
    public void RunQueued()
    {
        while (_doc.QueuedStrings.Count > 0)
        {
            string text = _doc.QueuedStrings.Dequeue().Trim();
            var netLoad = NetLoad.Match(text);
            if (netLoad.Success)
            {
                Load(netLoad.Groups[1].Value.Replace("\\\"", "\"").Replace("\\\\", "\\"));
                CoreApplication.RaiseIdle();
            }
            else if (text.Length > 0)
            {
                Run(text);
            }
        }
    }

    public void Run(string name)
    {
        if (_commands.TryGetValue(name, out var command))
        {
            Guard(command);
        }
        else
        {
            _doc.Editor.WriteMessage($"\nUnknown command \"{name.ToUpperInvariant()}\".  Press F1 for help.");
        }
    }

    public void Terminate()
    {
        foreach (var extension in _extensions)
        {
            Guard(extension.Terminate);
        }
    }

    private void Guard(Action action)
    {
        try
        {
            action();
        }
        catch (System.Exception ex)
        {
            var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            _doc.Editor.WriteMessage($"\n{inner.GetType().Name}: {inner.Message}");
        }
    }

    /// <summary>
    /// PLINE: a layer name (created when missing; empty for "0"), then x,y points up to an empty
    /// line (or end of input); draws a closed lightweight polyline in model space.
    /// </summary>
    private void DrawPolyline()
    {
        var ed = _doc.Editor;
        var layer = ed.GetString(new PromptStringOptions("\nLayer name: ") { AllowSpaces = true });
        if (layer.Status != PromptStatus.OK)
        {
            return;
        }
        string layerName = layer.StringResult.Trim().Length == 0 ? "0" : layer.StringResult.Trim();
        var points = new List<Point2d>();
        while (true)
        {
            var answer = ed.GetString(new PromptStringOptions("\nSpecify point (x,y) or Enter to close: ") { AllowSpaces = true });
            if (answer.Status != PromptStatus.OK || answer.StringResult.Trim().Length == 0)
            {
                break;
            }
            var xy = answer.StringResult.Split(',');
            if (xy.Length == 2
                && double.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                points.Add(new Point2d(x, y));
            }
            else
            {
                ed.WriteMessage("\nInvalid point.");
            }
        }
        if (points.Count < 2)
        {
            ed.WriteMessage("\nA polyline needs at least two points: nothing drawn.");
            return;
        }
        var db = _doc.Database;
        using (_doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (!layers.Has(layerName))
            {
                layers.UpgradeOpen();
                var record = new LayerTableRecord { Name = layerName };
                layers.Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
            }
            var blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
            var modelSpace = (BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
            var pline = new Polyline();
            for (int i = 0; i < points.Count; i++)
            {
                pline.AddVertexAt(i, points[i], 0, 0, 0);
            }
            pline.Closed = true;
            pline.Layer = layerName;
            modelSpace.AppendEntity(pline);
            tr.AddNewlyCreatedDBObject(pline, true);
            tr.Commit();
            ed.WriteMessage($"\nPolyline {pline.Handle} drawn on layer \"{layerName}\".");
        }
    }
}
