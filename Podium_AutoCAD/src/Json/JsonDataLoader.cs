/*
 * Reads the project JSON from the path held in the shared static
 * Commands.Commands.SelectedJsonPath and writes edited copies back beside it. Loading and saving
 * both depend on that path being set first. Read, parse and save errors are reported on the
 * AutoCAD command line instead of being thrown, and loading then returns null.
 */
using Autodesk.AutoCAD.EditorInput;
using Exception = System.Exception;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Commands;
using System;
using System.IO;
using System.Text;
using static Podium_AutoCAD.Json.ApartmentUnitJson;

namespace Podium_AutoCAD.Json
{
    public static class JsonDataLoader
    {
        public static JObject LoadRootJson(Editor ed)
        {
            // Null and empty both mean no file has been chosen yet; the caller gets null and must
            // stop.
            if (string.IsNullOrEmpty(Commands.Commands.SelectedJsonPath))
            {
                ed.WriteMessage("\nError: No Json filepath has been set yet. Please run PODIUM_SETFILEPATH.");
                return null;
            }
            string filePath = Commands.Commands.SelectedJsonPath;

            if (!File.Exists(filePath))
            {
                ed.WriteMessage("\nError: JSON file not found at path: " + filePath);
                return null;
            }

            try
            {
                string jsonData = File.ReadAllText(filePath, Encoding.UTF8);
                // JObject.Parse throws when the text is not valid JSON or when its root is not an
                // object, such as a top-level array. The catch turns that into a message and a
                // null result.
                return JObject.Parse(jsonData);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nError loading or parsing JSON: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Never overwrites the source file: the tree is written to a new sibling file. An empty
        /// source path makes this return without any message.
        /// </summary>
        public static void SaveModifiedJson(JObject jsonRoot, Editor ed)
        {

            // This property holds the ABSOLUTE original path, set when the command was first run.
            string originalAbsoluteJsonPath = Commands.Commands.SelectedJsonPath;

            if (string.IsNullOrEmpty(originalAbsoluteJsonPath))
            {
                // This should not happen if LoadRootJson was successful, but it's a safe check.
                return;
            }

            try
            {
                // 1. Get the directory path, filename, and extension from the ABSOLUTE original path.
                string directory = Path.GetDirectoryName(originalAbsoluteJsonPath);
                string fileNameWithoutExt = Path.GetFileNameWithoutExtension(originalAbsoluteJsonPath);
                string extension = Path.GetExtension(originalAbsoluteJsonPath);

                // GetDirectoryName gives null or empty for a path with no directory part, such as
                // a root or a bare file name, and saving stops there.
                if (string.IsNullOrEmpty(directory))
                {
                    ed.WriteMessage($"\nFATAL ERROR: Could not determine directory from the original path.");
                    return;
                }

                // 2. Loop to find a unique filename for the modified file.
                string modifiedFilePath;
                int counter = 0;
                bool pathIsUnique = false;

                // Tries suffixes in turn. For plan.json it picks plan_MODIFIED.json, then
                // plan_MODIFIED(1).json, then plan_MODIFIED(2).json and so on, taking the first
                // name that does not exist.
                do
                {
                    string suffix = (counter == 0) ? "_MODIFIED" : $"_MODIFIED({counter})";
                    modifiedFilePath = Path.Combine(directory, fileNameWithoutExt + suffix + extension);

                    if (!File.Exists(modifiedFilePath))
                    {
                        pathIsUnique = true;
                    }
                    else
                    {
                        counter++;
                    }
                } while (!pathIsUnique);

                // 3. Save the file to the correct, unique path.
                var serializer = new JsonSerializer { Formatting = Formatting.Indented };
                // Both writers are disposed on leaving the block, which flushes the indented JSON
                // to disk before the success message is written.
                using (var sw = new StreamWriter(modifiedFilePath))
                using (var writer = new JsonTextWriter(sw))
                {
                    serializer.Serialize(writer, jsonRoot);
                }

                // 4. Report the final path to the user.
                ed.WriteMessage($"\n\nJSON file successfully updated and saved to:\n{modifiedFilePath}");
            }
            catch (Exception ex)
            {
                ed.WriteMessage($"\nFATAL ERROR: Could not save modified JSON file: {ex.Message}");
            }
            return;
        }
    }
}
