/*
 * Holds one shared copy of a loaded model's JSON and hands out drawable data from it, split by
 * category. LoadModelData must run first; until then every getter returns null rather than an
 * empty sequence.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using Podium_AutoCAD.Json;
using Podium_AutoCAD.Data;

namespace Podium_AutoCAD.Services.Data
{

    public class DataService
    {
        private static DataService _instance;

        public string SelectedModelId { get; set; } = string.Empty;

        private DataService() { }

        public static DataService Instance
        {
            get
            {
                // Created lazily on the first access and reused on every later one.
                if (_instance == null)
                {
                    _instance = new DataService();
                }
                return _instance;
            }
        }

        public JObject RawModelData { get; private set; }
        public List<ElementIdentifier> AllIdentifiers { get; private set; }

        public IEnumerable<IDrawableData> GetAllDrawableData()
        {
            if (RawModelData == null) return null;
            // Passes null in place of a category name, unlike the three getters below, which pass
            // "spatial", "structural" or "services".
            return JsonDataExtractor.GetMappedData(RawModelData, null);
        }

        public IEnumerable<IDrawableData> GetSpatialData()
        {
            if (RawModelData == null) return null;
            return JsonDataExtractor.GetMappedData(RawModelData, "spatial");
        }

        public IEnumerable<IDrawableData> GetStructuralData()
        {
            if (RawModelData == null) return null;
            return JsonDataExtractor.GetMappedData(RawModelData, "structural");
        }

        public IEnumerable<IDrawableData> GetServicesData()
        {
            if (RawModelData == null) return null;
            return JsonDataExtractor.GetMappedData(RawModelData, "services");
        }


        public void LoadModelData(JObject rawData)
        {
            // Stored before the elements are read, so if "elements" is missing or is not a JSON
            // array, the cast or ToObject throws while RawModelData already holds the new object
            // and AllIdentifiers keeps its previous value.
            this.RawModelData = rawData;

            var elementsArray = (JArray)rawData["elements"];
            this.AllIdentifiers = elementsArray.ToObject<List<ElementIdentifier>>();
        }
    }
}
