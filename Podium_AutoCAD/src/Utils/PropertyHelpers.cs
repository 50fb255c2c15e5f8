using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

namespace Podium_AutoCAD.Utils
{
    /// <summary>
    /// Reads drawing properties and prepares layers.
    /// </summary>
    public static class PropertyHelpers
    {
        /// <summary>
        /// Returns the drawing's custom property of that name, or null when it is not set.
        /// </summary>
        public static string GetCustomProp(DatabaseSummaryInfo summaryInfo, string key)
        {
            IDictionaryEnumerator properties = summaryInfo.CustomProperties;
            while (properties.MoveNext())
            {
                if ((string)properties.Key == key)
                {
                    return (string)properties.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the layer with the given colour when the drawing has no layer of that name; an
        /// existing layer is left as it is.
        /// </summary>
        public static void CheckOrCreateLayer(Transaction tr, Database db, string name, Color color)
        {
            LayerTable layerTable = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
            if (layerTable.Has(name))
            {
                return;
            }

            layerTable.UpgradeOpen();
            var layer = new LayerTableRecord { Name = name, Color = color };
            layerTable.Add(layer);
            tr.AddNewlyCreatedDBObject(layer, true);
        }
    }
}
