using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Config;
using Podium_AutoCAD.Data; // For IDrawableData
using Podium_AutoCAD.Utils;

namespace Podium_AutoCAD.Filters
{
    /// <summary>
    /// Static predicates over element data; each returns true to keep an item, except
    /// ExcludePrototypeElements, which returns true to drop it.
    /// </summary>
    public class FilterHelpers
    {
        /// <summary>
        /// Matched case-sensitively by List.Contains, so "zone" or "podium" in lower case are not
        /// excluded here.
        /// </summary>
        private static readonly List<string> ExcludedElementTypes = new List<string>
        {
            "Zone",
            "Podium",
            "Basement",
            "genericBuilding",
            "buildingSection",
            "cluster",
            "core",
            "flooring",
            "building"
        };

        /// <summary>
        /// Checks if a given element type is one that we specifically want to exclude.
        /// </summary>
        public static bool IsTypeExcluded(string type)
        {
            // Exclude types like "Zone", "Podium", "buildingSection", etc.
            return ExcludedElementTypes.Contains(type);
        }

        /// <summary>
        /// We only want elements that are spatial, structural, services, or criteria + polygon
        /// w/o ramp storeys and other excluded types from above.
        /// </summary>
        public static bool SolidCreationFilter(IDrawableData item)
        {
            string itemType = item.Type;
            string itemNature = item.Nature;
            string itemName = item.Name;

            // As in the other filters, an item without a type, nature or name is dropped.
            if (itemType == null || itemNature == null || itemName == null)
            {
                return false;
            }

            // Ramp storeys are matched by the whole name, e.g. "Ramp Storey 2" is dropped but
            // "Ramp Storey 2a" or "ramp storey 2" is kept.
            if (itemNature == "spatial" || itemNature == "structural" || itemNature == "services")
            {
                string rampPattern = @"^Ramp Storey\s\d+$";
                bool isRamp = Regex.IsMatch(itemName, rampPattern);
                if (isRamp)
                {
                    return false;
                }

                // Runs after the ramp check, so an excluded type is dropped whatever its name.
                if (IsTypeExcluded(itemType))
                {
                    return false;
                }
                return true;
            }
            else if (itemNature == "criteria" && itemType == "genericPolygon")
            {
                // Criteria items are kept only as generic polygons; every other criteria type and
                // any other nature falls through to false.
                return true;
            }

            return false;
        }

        /// <summary>
        /// Filters only "structural" items.
        /// </summary>
        public static bool StructureCreationFilter(IDrawableData item)
        {
            string itemType = item.Type;
            string itemNature = item.Nature;
            string itemName = item.Name;

            // A null Name rejects the item before the nature is looked at.
            if (itemType == null || itemNature == null || itemName == null)
            {
                return false;
            }

            // Ramp storeys and excluded types are not removed here, so structural items of any
            // type pass.
            if (itemNature != "structural")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Filters only "services" items.
        /// </summary>
        public static bool ServicesCreationFilter(IDrawableData item)
        {
            string itemType = item.Type;
            string itemNature = item.Nature;
            string itemName = item.Name;

            if (itemType == null || itemNature == null || itemName == null)
            {
                return false;
            }

            // Like the structural filter, no ramp or type exclusion is applied to services items.
            if (itemNature != "services")
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Filters only "spatial" items, w/o ramp storeys, etc. 
        /// </summary>
        public static bool SpatialCreationFilter(IDrawableData item)
        {
            string itemType = item.Type;
            string itemNature = item.Nature;
            string itemName = item.Name;

            if (itemType == null || itemNature == null || itemName == null)
            {
                return false;
            }

            if (itemNature != "spatial")
            {
                return false;
            }

            string rampPattern = @"^Ramp Storey\s\d+$";
            bool isRamp = Regex.IsMatch(itemName, rampPattern);
            if (isRamp)
            {
                return false;
            }

            // Case-sensitive substring test on the name, so "Zone A" is dropped but "zone a" is
            // kept.
            if (itemName.Contains("Zone"))
            {
                return false;
            }

            if (IsTypeExcluded(itemType))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Generic filter to allow or disallow certain "types" from being tracked or 
        /// processed in some way.
        /// </summary>
        public static bool TrackingFilter(IDrawableData item)
        {
            // A null or empty type is never tracked.
            string itemType = item.Type;

            // Return true for the types you want to include
            if (string.IsNullOrEmpty(itemType))
                return false;

            // Only track these specific types:
            if (itemType.Equals("buildingSection", StringComparison.OrdinalIgnoreCase) ||
                itemType.Equals("podium", StringComparison.OrdinalIgnoreCase) ||
                itemType.Equals("basement", StringComparison.OrdinalIgnoreCase) ||
                itemType.Equals("genericBuilding", StringComparison.OrdinalIgnoreCase) ||
                itemType.Equals("site", StringComparison.OrdinalIgnoreCase) ||
                itemType.Equals("genericPolygon", StringComparison.OrdinalIgnoreCase) ||
                itemType.Equals("zone", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when the element should be left out. A missing "prototype" key falls back
        /// to the name; a present key excludes on boolean true or any object value, and keeps on
        /// false, null, strings or numbers.
        /// </summary>
        public static bool ExcludePrototypeElements(JObject element)
        {
            var type = element.Value<string>("type");
            var nature = element.Value<string>("nature");
            if (!element.ContainsKey("prototype"))
            {
                // If 'prototype' is missing, check the 'name' for '[Prototype]'
                var namecheck = element.Value<string>("name")?.ToLower();
                // The name is lower-cased first, so "[Prototype]", "PROTOTYPE" or any name
                // containing the word is excluded.
                if (!string.IsNullOrEmpty(namecheck) && namecheck.Contains("prototype"))
                {
                    // Exclude this element
                    return true;
                }
                else
                {
                    // No 'prototype' and '[Prototype]' not in 'name', include this element
                    return false;
                }
            }

            // 'prototype' property exists, parse it
            if (element.ContainsKey("prototype"))
            {
                // ContainsKey is already true here, so protoToken is set; a JSON null still
                // arrives as a token of type Null and is kept.
                element.TryGetValue("prototype", out JToken protoToken);
                if (protoToken != null)
                {
                    if (protoToken.Type == JTokenType.Boolean)
                    {
                        // If 'prototype' is true, exclude the element
                        if (protoToken.Value<bool>())
                            return true;
                    }
                    else if (protoToken.Type == JTokenType.Object)
                    {
                        // If 'prototype' is an object, exclude the element
                        return true;
                    }
                }
            }

            // Default case: include the element
            return false;
        }
    }
}
