using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Services;
using Podium_AutoCAD.Services.Data;

namespace Podium_AutoCAD.Utils
{
    /// <summary>
    /// Web-service look-ups for the commands.
    /// </summary>
    public static class PodiumHelpers
    {
        /// <summary>
        /// Retrieves the model named by DataService.Instance.SelectedModelId; null when the
        /// service returns none.
        /// </summary>
        public static JObject GetDataFromModelId()
        {
            return new ModelService().GetModel(DataService.Instance.SelectedModelId);
        }
    }
}
