// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.ApplicationServices and .Core): the
// application's documents, Idle event, system variables and dialogs. One shared state:
// ApplicationServices.Application forwards to Core.Application.
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    /// <summary>
    /// An open drawing: its database, its command line (input and output) and the strings queued
    /// for the host to run.
    /// </summary>
    public sealed class Document
    {
        private readonly TextWriter _output;
        private readonly object _outputLock = new object();

        /// <summary>
        /// The stand-in's way to set a document up (the host and tests): a database, the command
        /// line's input and its output.
        /// </summary>
        public Document(Database database, TextReader input, TextWriter output)
        {
            Database = database;
            Input = input;
            _output = output;
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }
        internal TextReader Input { get; }

        /// <summary>
        /// The strings given to SendStringToExecute, in order, for the host (or a test) to take.
        /// </summary>
        public Queue<string> QueuedStrings { get; } = new Queue<string>();

        public DocumentLock LockDocument() => new DocumentLock();

        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            lock (QueuedStrings)
            {
                QueuedStrings.Enqueue(command);
            }
        }

        internal void Write(string text)
        {
            lock (_outputLock)
            {
                _output.Write(text);
                _output.Flush();
            }
        }
    }

    /// <summary>
    /// A document lock; there is one command at a time here, so it only marks the scope.
    /// </summary>
    public sealed class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public sealed class DocumentCollection
    {
        public Document MdiActiveDocument { get; set; }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;

        public static event EventHandler Idle
        {
            add => Core.Application.Idle += value;
            remove => Core.Application.Idle -= value;
        }

        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);
        public static bool? ShowModalWindow(System.Windows.Window window) => Core.Application.ShowModalWindow(window);
        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => Core.Application.ShowModalDialog(form);
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        private static readonly Dictionary<string, object> SystemVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["ACADVER"] = "25.0s (LMS Tech)"
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static event EventHandler Idle;

        /// <summary>
        /// The host's affordance (not AutoCAD API): raises Idle, as AutoCAD does when it waits for
        /// input.
        /// </summary>
        public static void RaiseIdle() => Idle?.Invoke(null, EventArgs.Empty);

        public static object GetSystemVariable(string name) =>
            SystemVariables.TryGetValue(name, out var value) ? value : throw new ArgumentException("eInvalidInput", nameof(name));

        /// <summary>
        /// Writes the alert's text to the active document's command line.
        /// </summary>
        public static void ShowAlertDialog(string message) => DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n" + message);

        public static bool? ShowModalWindow(System.Windows.Window window) => window.ShowDialog();

        public static System.Windows.Forms.DialogResult ShowModalDialog(System.Windows.Forms.Form form) => form.ShowDialog();
    }
}
