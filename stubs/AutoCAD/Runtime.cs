// Stand-in for the AutoCAD .NET API (Autodesk.AutoCAD.Runtime): command registration attributes,
// the extension application interface and the progress meter.
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Autodesk.AutoCAD.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Session = 2097152
    }

    /// <summary>
    /// Marks a method as the command named GlobalName.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }

        public CommandMethodAttribute(string globalName, CommandFlags flags)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    /// <summary>
    /// A plug-in's entry point: Initialize when it is loaded, Terminate when the program ends.
    /// </summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>
    /// A progress meter on the active document's command line: writes its start and its end.
    /// </summary>
    public class ProgressMeter : IDisposable
    {
        private string _message = string.Empty;
        private int _limit;

        public int Position { get; private set; }

        public void SetLimit(int max) => _limit = max;

        public void Start(string displayString)
        {
            _message = displayString;
            Position = 0;
            Write($"\n{displayString}");
        }

        public void MeterProgress() => Position++;

        public void Stop() => Write($"\n{_message} done ({Position}/{_limit}).");

        /// <summary>
        /// Nothing native to release here.
        /// </summary>
        public void Dispose()
        {
        }

        private static void Write(string text) => Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage(text);
    }
}
