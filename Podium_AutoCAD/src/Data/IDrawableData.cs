using System.Runtime.CompilerServices;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Podium_AutoCAD.Data
{
    /// <summary>
    /// Structured data needed for drawing an entity,
    /// independent of AutoCAD DBObjects.
    /// </summary>
    
    public interface IDrawableData
    {
        string Id { get; set;}
        string Type { get; set; }
        string Nature { get; set; }
        string Name { get; set; }
        /// <summary>
        /// Holds raw placement tokens; a class may start with an empty list.
        /// </summary>
        List<JToken> PlacementDataList { get; set; }
    }
}
