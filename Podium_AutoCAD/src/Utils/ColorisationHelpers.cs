/*
 * Recolours model-space solids and polyface meshes from per-element data already loaded into
 * DataService.Instance.AllIdentifiers. Each public method makes the same pass: it locks the active
 * document, opens one transaction, reads an element id from each entity's PODIUM_DATA XData, and
 * finds the first identifier whose ElementId matches that id, ignoring case. The four metric
 * methods each try a hex string under a different IcColorMap key in Metrics and fall back to the
 * geometry's primary style colour. ColorByDefault uses only that geometry colour. Model data must
 * be loaded before any call, and every colour change is committed together after the loop.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Podium_AutoCAD.Filters;
using Podium_AutoCAD.Services.Data;
using AcAp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Podium_AutoCAD.Utils
{
    /// <summary>
    /// The methods share no state. Each takes its own lock and transaction, so they can be called
    /// in any order once the data is loaded.
    /// </summary>
    public class ColorisationHelpers
    {
        /// <summary>
        /// Uses IcColorMap.transportColor when it is a string, otherwise the geometry colour.
        /// Entities with no matching identifier, or whose identifier has no Metrics, keep their
        /// current colour.
        /// </summary>
        public static void ColorByTransportMetric()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            // A null list and an empty list both end the method before the document is locked, so
            // the drawing is left untouched.
            var allIdentifiers = DataService.Instance.AllIdentifiers;
            if (allIdentifiers == null || allIdentifiers.Count == 0)
            {
                ed.WriteMessage("\nModel data not loaded. Please load the model first.");
                return;
            }

            // The lock lets the database be written when the call does not come from inside a
            // command, for example from a modeless window.
            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    // Enumerating the model-space record visits only top-level entities; anything
                    // inside a block definition is never reached by this loop.
                    BlockTableRecord msr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    foreach (ObjectId id in msr)
                    {
                        // Every entity is opened for write, even ones that are skipped, and even on a
                        // locked layer (true). Erased objects are not opened (false), and the
                        // IsErased check also filters them out.
                        Entity? entity = trans.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (entity == null || id.IsErased) continue;

                        string? entityElementId = null;

                        // Only these two entity types are checked for an element id. All other
                        // entities, including block references, keep a null id and are skipped
                        // below.
                        if (entity is Solid3d || entity is PolyFaceMesh)
                        {
                            using ResultBuffer? extendedData = entity.GetXDataForApplication("PODIUM_DATA");
                            if (extendedData != null)
                            {
                                // The XData buffer is disposed by the using declaration when this
                                // block ends.
                                entityElementId = AcadFilterHelpers.ExtractElementIdFromXData(extendedData);
                            }
                        }

                        if (!string.IsNullOrEmpty(entityElementId))
                        {
                            // A linear scan of every identifier for each entity, so cost grows as
                            // entities times identifiers. When ElementIds repeat, the first match
                            // wins. An identifier with a null ElementId never matches.
                            var identifier = allIdentifiers.FirstOrDefault(e => e.ElementId?.Equals(entityElementId, StringComparison.OrdinalIgnoreCase) ?? false);
                            // A null Metrics skips the entity entirely, including the geometry
                            // fallback, unlike ColorByDefault, which needs only Geometry.
                            if (identifier?.Metrics != null)
                            {
                                // SelectToken returns null when any segment of the path is absent,
                                // which sends the entity to the geometry fallback below.
                                var transportColor = identifier.Metrics.SelectToken("IcColorMap.transportColor");

                                // A token that exists but is not a string, such as a number or an
                                // array, is treated like a missing one and also falls back to the
                                // geometry colour.
                                if (transportColor != null && transportColor.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    string? hex = transportColor.Value<string>();
                                    // FromHexString turns a null, empty or unparseable string into
                                    // white, so a bad string here paints white instead of using
                                    // the geometry colour. For example, "#FF8000" gives RGB
                                    // 255,128,0.
                                    Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.FromHexString(hex);
                                    entity.Color = acadColor;
                                }
                                else if (identifier?.Geometry != null)
                                {
                                    // Fallback path. It runs only when the metric colour is
                                    // missing or not a string, and only if Geometry exists.
                                    var colorNode = identifier.Geometry.SelectToken("primary.style.value.color");
                                    if (colorNode != null)
                                    {
                                        // JTokenToHexString expects an array of at least three
                                        // numbers from 0 to 1. For [0.5, 1, 0], 0.5*255 = 127.5
                                        // rounds to even 128, so the result is "80FF00", which
                                        // becomes RGB 128,255,0. Values above 1 clamp to 255. A
                                        // node that is not such an array yields "000000", so the
                                        // entity turns black.
                                        Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.HexToAcadColor(ColorHelper.JTokenToHexString(colorNode) ?? "#FFFFFF");
                                        entity.Color = acadColor;
                                    }
                                }
                            }
                        }
                    }

                    // One commit covers every entity. If an exception escapes the loop, the
                    // transaction is disposed uncommitted and none of the colour changes are kept.
                    trans.Commit();
                    // Printed even when no entity was matched or recoloured.
                    ed.WriteMessage("\nApplied transport color metrics to elements.");
                }
            }
        }

        /// <summary>
        /// Same pass as ColorByTransportMetric, but it reads IcColorMap.prefabricationColor. The
        /// same fallback and skip rules apply.
        /// </summary>
        public static void ColorByPrefabricationMetric()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            var allIdentifiers = DataService.Instance.AllIdentifiers;
            if (allIdentifiers == null || allIdentifiers.Count == 0)
            {
                ed.WriteMessage("\nModel data not loaded. Please load the model first.");
                return;
            }

            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord msr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    foreach (ObjectId id in msr)
                    {
                        // Every entity is opened for write before it is known to carry an id,
                        // including entities on locked layers.
                        Entity? entity = trans.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (entity == null || id.IsErased) continue;

                        string? entityElementId = null;

                        if (entity is Solid3d || entity is PolyFaceMesh)
                        {
                            using ResultBuffer? extendedData = entity.GetXDataForApplication("PODIUM_DATA");
                            if (extendedData != null)
                            {
                                entityElementId = AcadFilterHelpers.ExtractElementIdFromXData(extendedData);
                            }
                        }

                        if (!string.IsNullOrEmpty(entityElementId))
                        {
                            // Case-insensitive first match. An id with no identifier leaves the
                            // entity's colour as it is.
                            var identifier = allIdentifiers.FirstOrDefault(e => e.ElementId?.Equals(entityElementId, StringComparison.OrdinalIgnoreCase) ?? false);
                            if (identifier?.Metrics != null)
                            {
                                var prefabrication = identifier.Metrics.SelectToken("IcColorMap.prefabricationColor");

                                // Only a string value is used directly. Anything else goes to the
                                // primary style colour of the geometry.
                                if (prefabrication != null && prefabrication.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    string? hex = prefabrication.Value<string>();
                                    // An unparseable prefabrication string gives white here, not
                                    // the geometry colour.
                                    Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.FromHexString(hex);
                                    entity.Color = acadColor;
                                }
                                else if (identifier?.Geometry != null)
                                {
                                    var colorNode = identifier.Geometry.SelectToken("primary.style.value.color");
                                    if (colorNode != null)
                                    {
                                        Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.HexToAcadColor(ColorHelper.JTokenToHexString(colorNode) ?? "#FFFFFF");
                                        entity.Color = acadColor;
                                    }
                                }
                            }
                        }
                    }

                    // Committed once after the whole model space has been visited.
                    trans.Commit();
                    ed.WriteMessage("\nApplied prefabrication color metrics to elements.");
                }
            }
        }

        /// <summary>
        /// Same pass as ColorByTransportMetric, but it reads IcColorMap.repetitionColor.
        /// </summary>
        public static void ColorByRepetitionMetric()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;
            var allIdentifiers = DataService.Instance.AllIdentifiers;
            if (allIdentifiers == null || allIdentifiers.Count == 0)
            {
                ed.WriteMessage("\nModel data not loaded. Please load the model first.");
                return;
            }

            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord msr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    foreach (ObjectId id in msr)
                    {
                        // Opened for write before the type and XData checks, so entities that are
                        // skipped are opened for write too.
                        Entity? entity = trans.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (entity == null || id.IsErased) continue;

                        string? entityElementId = null;

                        if (entity is Solid3d || entity is PolyFaceMesh)
                        {
                            using ResultBuffer? extendedData = entity.GetXDataForApplication("PODIUM_DATA");
                            if (extendedData != null)
                            {
                                entityElementId = AcadFilterHelpers.ExtractElementIdFromXData(extendedData);
                            }
                        }

                        // An empty id counts as missing, just like a null id.
                        if (!string.IsNullOrEmpty(entityElementId))
                        {
                            var identifier = allIdentifiers.FirstOrDefault(e => e.ElementId?.Equals(entityElementId, StringComparison.OrdinalIgnoreCase) ?? false);
                            if (identifier?.Metrics != null)
                            {
                                // Path lookup on Metrics; a missing IcColorMap or a missing key
                                // both give null.
                                var repetition = identifier.Metrics.SelectToken("IcColorMap.repetitionColor");

                                if (repetition != null && repetition.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    string? hex = repetition.Value<string>();
                                    // A null or invalid string turns into white inside
                                    // FromHexString.
                                    Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.FromHexString(hex);
                                    entity.Color = acadColor;
                                }
                                else if (identifier?.Geometry != null)
                                {
                                    var colorNode = identifier.Geometry.SelectToken("primary.style.value.color");
                                    if (colorNode != null)
                                    {
                                        // A colour array with fewer than three items, or a
                                        // non-array node, gives black.
                                        Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.HexToAcadColor(ColorHelper.JTokenToHexString(colorNode) ?? "#FFFFFF");
                                        entity.Color = acadColor;
                                    }
                                }
                            }
                        }
                    }

                    trans.Commit();
                    ed.WriteMessage("\nApplied repetition color metrics to elements.");
                }
            }
        }

        /// <summary>
        /// Same pass as ColorByTransportMetric, but it reads IcColorMap.assemblyColor.
        /// </summary>
        public static void ColorByAssemblyMetric()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            var allIdentifiers = DataService.Instance.AllIdentifiers;
            if (allIdentifiers == null || allIdentifiers.Count == 0)
            {
                ed.WriteMessage("\nModel data not loaded. Please load the model first.");
                return;
            }

            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord msr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    foreach (ObjectId id in msr)
                    {
                        Entity? entity = trans.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (entity == null || id.IsErased) continue;
                        string? entityElementId = null;

                        // Entities that are neither Solid3d nor PolyFaceMesh never reach the
                        // lookup below.
                        if (entity is Solid3d || entity is PolyFaceMesh)
                        {
                            using ResultBuffer? extendedData = entity.GetXDataForApplication("PODIUM_DATA");
                            if (extendedData != null)
                            {
                                entityElementId = AcadFilterHelpers.ExtractElementIdFromXData(extendedData);
                            }
                        }

                        if (!string.IsNullOrEmpty(entityElementId))
                        {
                            // Each entity rescans the whole identifier list.
                            var identifier = allIdentifiers.FirstOrDefault(e => e.ElementId?.Equals(entityElementId, StringComparison.OrdinalIgnoreCase) ?? false);
                            if (identifier?.Metrics != null)
                            {
                                var assembly = identifier.Metrics.SelectToken("IcColorMap.assemblyColor");

                                // A non-string assembly value falls through to the geometry colour
                                // as long as Geometry is present.
                                if (assembly != null && assembly.Type == Newtonsoft.Json.Linq.JTokenType.String)
                                {
                                    string? hex = assembly.Value<string>();
                                    Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.FromHexString(hex);
                                    entity.Color = acadColor;
                                }
                                else if (identifier?.Geometry != null)
                                {
                                    var colorNode = identifier.Geometry.SelectToken("primary.style.value.color");
                                    if (colorNode != null)
                                    {
                                        // Geometry colour components are scaled from 0–1 to 0–255
                                        // and clamped. For example, [1, 0.2, 0.2] gives 255, 51,
                                        // 51.
                                        Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.HexToAcadColor(ColorHelper.JTokenToHexString(colorNode) ?? "#FFFFFF");
                                        entity.Color = acadColor;
                                    }
                                }
                            }
                        }
                    }

                    // All assembly colours are saved by this single commit.
                    trans.Commit();
                    ed.WriteMessage("\nApplied assembly color metrics to elements.");
                }
            }
        }

        /// <summary>
        /// Sets each matched entity to the primary style colour from its geometry and ignores
        /// Metrics. This makes it usable to undo any of the metric colourings for entities that
        /// have a geometry colour.
        /// </summary>
        public static void ColorByDefault()
        {
            Document doc = AcAp.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            var allIdentifiers = DataService.Instance.AllIdentifiers;
            if (allIdentifiers == null || allIdentifiers.Count == 0)
            {
                ed.WriteMessage("\nModel data not loaded. Please load the model first.");
                return;
            }

            using (doc.LockDocument())
            {
                using (Transaction trans = db.TransactionManager.StartTransaction())
                {
                    BlockTable bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                    BlockTableRecord msr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);

                    foreach (ObjectId id in msr)
                    {
                        Entity? entity = trans.GetObject(id, OpenMode.ForWrite, false, true) as Entity;
                        if (entity == null || id.IsErased) continue;

                        string? entityElementId = null;

                        if (entity is Solid3d || entity is PolyFaceMesh)
                        {
                            using ResultBuffer? extendedData = entity.GetXDataForApplication("PODIUM_DATA");
                            if (extendedData != null)
                            {
                                entityElementId = AcadFilterHelpers.ExtractElementIdFromXData(extendedData);
                            }
                        }

                        // Entities without an element id keep whatever colour they already have.
                        if (!string.IsNullOrEmpty(entityElementId))
                        {
                            var identifier = allIdentifiers.FirstOrDefault(e => e.ElementId?.Equals(entityElementId, StringComparison.OrdinalIgnoreCase) ?? false);
                            // An identifier without Geometry, or without the colour path, leaves
                            // the entity's colour unchanged.
                            if (identifier?.Geometry != null)
                            {
                                var colorNode = identifier.Geometry.SelectToken("primary.style.value.color");
                                if (colorNode != null)
                                {
                                    // A colour node that is not an array of at least three numbers
                                    // yields "000000", so the entity turns black rather than
                                    // staying unchanged.
                                    Autodesk.AutoCAD.Colors.Color acadColor = ColorHelper.HexToAcadColor(ColorHelper.JTokenToHexString(colorNode) ?? "#FFFFFF");
                                    entity.Color = acadColor;
                                }
                            }
                        }
                    }

                    // One commit for every entity changed in this pass.
                    trans.Commit();
                    ed.WriteMessage("\nApplied default color to elements.");
                }
            }
        }
    }
}
