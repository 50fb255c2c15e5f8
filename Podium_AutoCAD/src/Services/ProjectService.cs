using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Podium_AutoCAD.Dtos;
using Podium_AutoCAD.Utils.lib;
using RestSharp;

namespace Podium_AutoCAD.Services
{
    public class ProjectService
    {
        

        /// <summary>
        /// Retrieves the list of projects associated with the logged-in user.
        /// </summary>      
        /// <returns>A list of <see cref="Project"/> objects if the request is successful; otherwise, logs the error.</returns>
        public async Task<List<Project>> GetUserProjectsAsync()
        {
            var response = await PodiumWebserviceAPIHelper.ExecuteRequestAsync("projects", Method.Get);

            // A null or failed response returns null rather than an empty list, so callers must
            // null-check.
            if (response == null || !response.IsSuccessful)
            {
                // Log status code and error message if the API call fails
                var errorMessage = response?.ErrorMessage
                                   ?? $"No additional error message. Status Code: {response?.StatusCode}";
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    $"Error retrieving projects: {errorMessage}");                
                // This reports the error on the active document's editor. It assumes a document is
                // open, since there is no null check on MdiActiveDocument.
                return null;
            }

            try
            {
                // Deserialize JSON directly into a list of Project
                return PodiumWebserviceAPIHelper.Deserialize<List<Project>>(response);
            }
            catch (Exception ex)
            {
                Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage(
                    "Error deserializing projects: " + ex.Message);
                return null;
            }
        }
    }
}
