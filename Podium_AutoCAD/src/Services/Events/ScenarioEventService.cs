using System;
using System.Threading.Tasks;
using Podium_AutoCAD.Utils.lib;
using RestSharp;

namespace Podium_AutoCAD.Services.Events
{
    /// <summary>
    /// Records usage events on the Podium web service.
    /// </summary>
    public class ScenarioEventService
    {
        /// <summary>
        /// Posts a scenario-loaded event to the events endpoint. Throws when the service does not
        /// accept it.
        /// </summary>
        public async Task TrackScenarioLoadedAsync(string projectId, string scenarioId, string modelId, string projectName, string scenarioName, string modelType)
        {
            var body = new
            {
                type = "scenarioLoaded",
                source = "autocad",
                projectId,
                scenarioId,
                modelId,
                projectName,
                scenarioName,
                modelType
            };

            var response = await PodiumWebserviceAPIHelper.ExecuteRequestAsync("events", Method.Post, body);

            if (!response.IsSuccessful)
            {
                throw new InvalidOperationException(
                    $"Event not recorded ({(int)response.StatusCode}): {response.ErrorMessage ?? response.Content}");
            }
        }
    }
}
