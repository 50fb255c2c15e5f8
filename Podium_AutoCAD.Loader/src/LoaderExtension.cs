/*
 * Gives AutoCAD its entry points for the loader. AutoCAD calls Initialize when the assembly loads
 * and Terminate when it unloads, and both delegate to one StartupCoordinator. Each call first
 * appends a timestamped line to a fixed file under local application data, so there is a record
 * even if the coordinator never sets up its own log.
 */
using System;
using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using Podium_AutoCAD.Loader.Services;

namespace Podium_AutoCAD.Loader
{
    public class LoaderExtension : IExtensionApplication
    {
        /// <summary>
        /// Static so that Terminate can reach the instance Initialize created. It stays null if the
        /// constructor threw.
        /// </summary>
        private static StartupCoordinator _coordinator;

        public void Initialize()
        {
            WriteEntryLog("Initialize entered");
            try
            {
                _coordinator = new StartupCoordinator();
                _coordinator.Start();
            }
            catch (Exception ex)
            {
                WriteEntryLog("Initialize failed: " + ex);
                // Reporting to the command line has its own guard, because an exception escaping
                // here would surface in AutoCAD's extension load.
                try
                {
                    var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                    doc?.Editor.WriteMessage("\nPodium AutoCAD Loader failed: " + ex.Message);
                }
                catch
                {
                }
            }
        }

        public void Terminate()
        {
            WriteEntryLog("Terminate entered");
            try
            {
                _coordinator?.Shutdown();
            }
            catch
            {
            }
        }

        private static void WriteEntryLog(string message)
        {
            try
            {
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Podium", "AutoCAD");
                Directory.CreateDirectory(root);
                string path = Path.Combine(root, "loader-entry-hit.log");
                File.AppendAllText(path, $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }
}
