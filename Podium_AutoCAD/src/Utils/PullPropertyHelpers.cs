/*
 * Shows the Podium data behind selected drawing entities. GetElementProperties reads an element id
 * from each entity's PODIUM_DATA XData, looks the ids up in the identifiers held by DataService,
 * and writes each match's facets, metrics and dynamic facets as indented key-value text into a
 * modal report form. Each JSON section goes through three steps: FlattenJson turns nesting into
 * dotted keys, Unflatten rebuilds the nesting from those keys, and AppendYamlWithSpacing with
 * AppendYaml prints it. Model data must already be loaded in DataService for the report to show
 * anything. GenerateCsv and SaveCsvToDownloads turn a list of flattened dictionaries into a CSV
 * file in the user's Downloads folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Data;
using Podium_AutoCAD.Filters;
using Podium_AutoCAD.Services.Data;
using Podium_AutoCAD.Views;

namespace Podium_AutoCAD.Utils
{
    /// <summary>
    /// Helper class containing methods for retrieving and displaying Podium XData properties.
    /// </summary>
    public class PullPropertyHelpers
    {
        /// <summary>
        /// Flattens a nested JSON object into a dictionary with dot-notation keys.
        /// </summary>
        /// <param name="json">The JSON object to flatten.</param>
        /// <param name="path">The current path prefix (used for recursion).</param>
        /// <returns>A flattened dictionary of key-value pairs.</returns>
        public static Dictionary<string, object> FlattenJson(JObject json, string path = "")
        {
            // Each recursive call returns a fresh dictionary and the caller copies its entries up,
            // so every key carries the full path. Example: {"a":{"b":1},"c":[2,{"d":3}]} gives
            // a.b=1, c[0]=2 and c[1].d=3. An empty object or empty array adds no key at all.
            Dictionary<string, object> flat = new Dictionary<string, object>();
            foreach (var prop in json.Properties())
            {
                string propPath = string.IsNullOrEmpty(path) ? prop.Name : path + "." + prop.Name;

                switch (prop.Value.Type)
                {
                    case JTokenType.Object:
                        var childDict = FlattenJson((JObject)prop.Value, propPath);
                        foreach (KeyValuePair<string, object> item in childDict)
                        {
                            // Add throws ArgumentException if a path repeats, which can happen
                            // when a property name itself contains a dot, such as "a.b" next to
                            // a:{b}.
                            flat.Add(item.Key, item.Value);
                        }
                        break;
                    case JTokenType.Array:
                        // Process each element in the array with an index in the key.
                        var arr = (JArray)prop.Value;
                        for (int i = 0; i < arr.Count; i++)
                        {
                            var element = arr[i];
                            string indexedPath = $"{propPath}[{i}]";
                            // Only object elements are descended into; an array nested inside an
                            // array is taken whole as the value of its indexed key.
                            if (element.Type == JTokenType.Object)
                            {
                                var childDictElem = FlattenJson((JObject)element, indexedPath);
                                foreach (KeyValuePair<string, object> item in childDictElem)
                                {
                                    flat.Add(item.Key, item.Value);
                                }
                            }
                            else
                            {
                                flat.Add(indexedPath, element.ToObject<object>());
                            }
                        }
                        break;
                    default:
                        // Scalars become plain CLR values, and a JSON null stays null here;
                        // Unflatten later turns it into the text "null".
                        flat.Add(propPath, prop.Value.ToObject<object>());
                        break;
                }
            }
            return flat;
        }

        # region IGNORE - DO NOT DELETE - CREATE CSV REPORT
        /// <summary>
        /// Generates CSV text from a list of flat dictionaries.
        /// The headers are automatically extracted from all keys.
        /// </summary>
        /// <param name="flatData">The list of flattened dictionaries.</param>
        /// <returns>A CSV-formatted string.</returns>
        public static string GenerateCsv(List<Dictionary<string, object>> flatData)
        {
            // Gather all unique headers from all dictionaries.
            var headerSet = new HashSet<string>();
            foreach (var flatElement in flatData)
            {
                foreach (string key in flatElement.Keys)
                {
                    headerSet.Add(key);
                }
            }
            // Headers are the union of keys across all rows, sorted, so every row has one cell per
            // header in the same order even when its dictionary lacks some keys.
            var headers = headerSet.OrderBy(h => h).ToList();

            var csv = new StringBuilder();

            // Write the header row.
            csv.AppendLine(string.Join(",", headers.Select(h => "\"" + h.Replace("\"", "\"\"") + "\"")));

            // Write each row, respecting missing keys.
            foreach (var flatElement in flatData)
            {
                // A present key gives a quoted cell with inner quotes doubled, so He said "hi"
                // becomes "He said ""hi""". A present null gives a quoted empty cell, and a
                // missing key gives an unquoted empty cell.
                var row = headers.Select(header =>
                {
                    if (flatElement.TryGetValue(header, out object value))
                    {
                        string cell = value?.ToString() ?? string.Empty;
                        return "\"" + cell.Replace("\"", "\"\"") + "\"";
                    }
                    else
                    {
                        return string.Empty;
                    }
                });
                csv.AppendLine(string.Join(",", row));
            }
            return csv.ToString();
        }
        

        /// <summary>
        /// Saves CSV content to the user's Downloads folder, appending a numbered suffix if the file already exists.
        /// </summary>
        /// <param name="csvContent">The CSV content to save.</param>
        /// <param name="defaultFileName">The default file name (e.g., "output.csv").</param>
        public static void SaveCsvToDownloads(string csvContent, string defaultFileName)
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Editor ed = doc.Editor;

            // Get the Downloads folder path.
            string downloadsPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The folder path is UserProfile\Downloads, built by hand, and the folder is created
            // when absent.
            downloadsPath = Path.Combine(downloadsPath, "Downloads");
            if (!Directory.Exists(downloadsPath))
                Directory.CreateDirectory(downloadsPath);
            
            string filePath = Path.Combine(downloadsPath, defaultFileName);
            
            // If file exists, append a serial number.
            int counter = 1;
            string baseName = Path.GetFileNameWithoutExtension(filePath);
            string extension = Path.GetExtension(filePath);
            string newFilePath = filePath;
            // Numbered names are tried until a free one is found: with report.csv and report
            // (1).csv present, the file is written as report (2).csv.
            while (File.Exists(newFilePath))
            {
                newFilePath = Path.Combine(downloadsPath, $"{baseName} ({counter}){extension}");
                counter++;
            }
            // Write failures are reported on the command line and not rethrown, so the method
            // returns normally either way.
            try
            {
                File.WriteAllText(newFilePath, csvContent, Encoding.UTF8);
                ed.WriteMessage("\nCSV saved to: " + newFilePath);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\nError saving CSV: " + ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Appends YAML lines from a dictionary to a StringBuilder with a given indent level.
        /// </summary>
        private static void AppendYaml(Dictionary<string, object> dict, StringBuilder sb, int indent = 0, int indentSize = 4)
        {
            // Each level indents by indent * indentSize spaces; with the default size 4, level 2
            // starts with 8 spaces.
            string indentStr = new string(' ', indent * indentSize);
            foreach (var kvp in dict)
            {
                // A nested dictionary prints as a bare "key:" line followed by its entries one
                // level deeper. Any other value prints through ToString with no quoting or
                // escaping, so the text is YAML-shaped rather than checked YAML.
                if (kvp.Value is Dictionary<string, object> childDict)
                {
                    sb.AppendLine($"{indentStr}{kvp.Key}:");
                    AppendYaml(childDict, sb, indent + 1, indentSize);
                }
                else
                {
                    sb.AppendLine($"{indentStr}{kvp.Key}: {kvp.Value}");
                }
            }
        }

        /// <summary>
        /// Converts a flat dictionary (with dot-separated keys) into a nested dictionary.
        /// </summary>
        /// <param name="flatDict">The flat dictionary.</param>
        /// <returns>A nested dictionary.</returns>
        private static Dictionary<string, object> Unflatten(Dictionary<string, object> flatDict)
        {
            var nested = new Dictionary<string, object>();
            foreach (var kvp in flatDict)
            {
                // Only dots split keys, so FlattenJson's index suffixes stay inside the key:
                // c[1].d becomes the path c[1] then d, and arrays come back as dictionaries keyed
                // c[0], c[1]. Example: a.b.c=1 and a.d=2 give {a:{b:{c:1},d:2}}.
                string[] parts = kvp.Key.Split('.');
                var current = nested;
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i];
                    if (i == parts.Length - 1)
                    {
                        // A leaf assignment overwrites whatever is already at that key, including
                        // a dictionary built by an earlier key.
                        current[part] = kvp.Value ?? "null"; // Use "null" for nulls
                    }
                    else
                    {
                        // If an earlier key left a scalar where this path needs a branch, the
                        // scalar is replaced by an empty dictionary, so which value survives
                        // depends on the enumeration order of flatDict.
                        if (!current.ContainsKey(part) || !(current[part] is Dictionary<string, object>))
                        {
                            current[part] = new Dictionary<string, object>();
                        }
                        current = (Dictionary<string, object>)current[part];
                    }
                }
            }
            return nested;
        }

         /// <summary>
        /// Appends YAML lines from a dictionary to a StringBuilder.
        /// Adds an extra blank line after each nested section.
        /// </summary>
        private static void AppendYamlWithSpacing(Dictionary<string, object> dict, StringBuilder sb, int indentSize = 4)
        {
            foreach (var kvp in dict)
            {                                
                // Top-level sections get a blank line after their children, which start at indent
                // level 1; top-level scalars are written with no blank line.
                if (kvp.Value is Dictionary<string, object> childDict)
                {
                    sb.AppendLine($"{kvp.Key}:");                    
                    AppendYaml(childDict, sb, 1, indentSize);                
                    sb.AppendLine();
                }
                else
                {
                    sb.AppendLine($"{kvp.Key}: {kvp.Value}");
                }
            }
        }
        

        /// <summary>
        /// Retrieves Podium properties for the elements in the selection
        /// and displays them in a report.
        /// </summary>
        public static void GetElementProperties()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // Prompt user for selection.
            PromptSelectionResult selResult = ed.GetSelection();
            if (selResult.Status != PromptStatus.OK)
            {
                ed.WriteMessage("\nSelection cancelled. No entities were processed.");
                return;
            }

            // Gather element IDs from selection
            var elementIds = new List<string>();
            // The transaction is opened only to read XData, and the commit ends it with nothing
            // changed.
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                foreach (SelectedObject selObj in selResult.Value)
                {
                    // Null entries and selected objects that are not entities are skipped.
                    if (selObj == null)
                        continue;
                    DBObject obj = tr.GetObject(selObj.ObjectId, OpenMode.ForRead);
                    if (!(obj is Entity entity))
                        continue;
                    using ResultBuffer? xdata = entity.GetXDataForApplication("PODIUM_DATA");
                    if (xdata != null)
                    {
                        string id = AcadFilterHelpers.ExtractElementIdFromXData(xdata);
                        if (!string.IsNullOrEmpty(id))
                            elementIds.Add(id);
                    }
                    
                }
                tr.Commit();
            }

            // This check runs only after selection, so the user selects before learning that no
            // model is loaded; without model data the lookup below has nothing to search.
            if (DataService.Instance.RawModelData == null)
            {
                ed.WriteMessage("\nNo Podium data detected. Set Model ID first.");
                return;
            }
            
            if (elementIds.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                
                var allIdentifiers = DataService.Instance.AllIdentifiers;
                // An empty identifier list ends the command silently, with no message and no form.
                if (allIdentifiers == null || allIdentifiers.Count == 0 || elementIds.Count == 0)
                {
                    return;
                }
                
                // Print properties for each element
                foreach (var id in elementIds.Distinct())
                {
                    // The first identifier whose ElementId matches while ignoring case is used; an
                    // id with no match adds nothing to the report.
                    var identifier = allIdentifiers.FirstOrDefault(e => e.ElementId?.Equals(id, StringComparison.OrdinalIgnoreCase) == true);
                    // The Id, Type and Nature lines are written only together with facets, and the
                    // dashed separator only after dynamic facets. An element lacking those
                    // sections therefore gets no header lines or no separator.
                    if (identifier?.Facets != null)
                    {
                        sb.AppendLine($"Id: {identifier.ElementId}");
                        sb.AppendLine($"Type: {identifier.Type}");
                        sb.AppendLine($"Nature: {identifier.Nature}");
                        AppendYamlWithSpacing(  Unflatten(FlattenJson(identifier.Facets)), sb, 4);  
                    }
                    
                    if (identifier?.Metrics != null)
                    {
                        AppendYamlWithSpacing(  Unflatten(FlattenJson(identifier.Metrics)), sb, 4);  
                    }
                    
                    if (identifier?.DynamicFacets != null)
                    {
                        AppendYamlWithSpacing(  Unflatten(FlattenJson(identifier.DynamicFacets)), sb, 4);  
                        sb.AppendLine("\n-------------------------------------------");
                    }
                    
                    
                }
                
                // Show report
                string reportText = sb.ToString();
                // The form is shown even when no id matched and the text is empty. It is modal,
                // and the using declaration disposes it once the dialog closes; any failure
                // creating or showing it goes to the command line.
                try
                {
                    using MetricReportForm form = new MetricReportForm();
                    form.SetReportText(reportText);
                    Autodesk.AutoCAD.ApplicationServices.Application.ShowModalDialog(form);
                    
                }
                catch (Exception ex)
                {
                    ed.WriteMessage("\nError showing report: " + ex.Message);                    
                }
                
            }
            else
            {
                // Reached when no selected entity, of any type, yielded a non-empty id from its
                // PODIUM_DATA XData.
                ed.WriteMessage("\nNo 3DSOLIDs found in the selection with the required XData.");
            }
        }
    }
}
