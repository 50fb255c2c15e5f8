using Autodesk.AutoCAD.ApplicationServices;
using Newtonsoft.Json.Linq;
using Podium_AutoCAD.Utils.lib;
using RestSharp;



namespace Podium_AutoCAD.Services
{
    public class ModelService
    {
        /// <summary>
        /// Holds no state; each call asks the web service of the signed-in session.
        /// </summary>
        public ModelService() { }

        /// <summary>
        /// Retrieves a model document; null when the service returns none (unknown id or failed
        /// request).
        /// </summary>
        public JObject GetModel(string modelId)
        {
            var response = PodiumWebserviceAPIHelper.ExecuteRequestAsync($"models/{modelId}", Method.Get).GetAwaiter().GetResult();

            if (!response.IsSuccessful || string.IsNullOrEmpty(response.Content))
            {
                return null;
            }

            return JObject.Parse(response.Content);
        }
    }
}
