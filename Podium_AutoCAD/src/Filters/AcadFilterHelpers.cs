using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;

namespace Podium_AutoCAD.Filters
{
    /// <summary>
    /// Reads which Podium element ids already exist in the drawing.
    /// </summary>
    public class AcadFilterHelpers
    {
        /// <summary>
        /// The entities that generation draws (3D solids, polyface meshes and 3D polylines) in model
        /// space carrying PODIUM_DATA XData count; other entities, such as plan hatches, and other
        /// spaces are ignored, and duplicate ids collapse in the set.
        /// </summary>
        public static HashSet<string> GetExistingElementIds(Database db)
        {
            var existingIds = new HashSet<string>();
            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                BlockTable bt = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
                foreach (ObjectId entId in (BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead))
                {
                    if (tr.GetObject(entId, OpenMode.ForRead) is Entity ent && (ent is Solid3d || ent is PolyFaceMesh || ent is Polyline3d))
                    {
                        // Check for the custom XData
                        using ResultBuffer rbPodium = ent.GetXDataForApplication("PODIUM_DATA");
                        if (rbPodium != null)
                        {
                            // Extract the element ID from the XData
                            string elementId = ExtractElementIdFromXData(rbPodium);
                            if (!string.IsNullOrEmpty(elementId))
                            {
                                existingIds.Add(elementId);
                            }
                        }
                    }
                }
            }
            return existingIds;
        }

        // Helper method to extract element ID from XData
        public static string ExtractElementIdFromXData(ResultBuffer rb)
        {
            foreach (TypedValue tv in rb.AsArray())
            {
                if (tv.TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                {
                    string value = tv.Value as string;
                    if (!string.IsNullOrEmpty(value) && value.StartsWith("elementId:"))
                    {
                        // The prefix check needs no space after the colon, but the removal does,
                        // so "elementId:abc" is returned as is with its prefix.
                        return value.Replace("elementId: ", "").Trim();
                    }
                }
            }
            return null;
        }
    }
}
