using System.Collections.Generic;
using Podium_AutoCAD.Dtos;
using Podium_AutoCAD.Utils.lib;
using RestSharp;



namespace Podium_AutoCAD.Services
{
    public class ScenarioService
    {
        /// <summary>
        /// Holds no state; each call asks the web service of the signed-in session.
        /// </summary>
        public ScenarioService() { }

        /// <summary>
        /// Retrieves the scenarios of a project. A failed request is written to the command line
        /// and gives an empty list.
        /// </summary>
        public List<Scenario> GetAllScenarios(string projectId)
        {
            var response = PodiumWebserviceAPIHelper.ExecuteRequestAsync($"projects/{projectId}/scenarios", Method.Get).GetAwaiter().GetResult();

            if (!response.IsSuccessful)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    $"\nError retrieving scenarios: {response.ErrorMessage ?? $"Status Code: {response.StatusCode}"}");
                return new List<Scenario>();
            }

            return PodiumWebserviceAPIHelper.Deserialize<List<Scenario>>(response);
        }
    }
}
