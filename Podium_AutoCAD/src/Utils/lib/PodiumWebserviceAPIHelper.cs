using System.Threading.Tasks;
using Newtonsoft.Json;
using Podium.Shared.Services;
using RestSharp;

namespace Podium_AutoCAD.Utils.lib
{
    /// <summary>
    /// Calls the Podium web service of the signed-in session.
    /// </summary>
    public static class PodiumWebserviceAPIHelper
    {
        /// <summary>
        /// Sends a request to {base URL}/api/{resource} with the session's bearer token and tenant
        /// id; a body, when given, is sent as JSON. Throws when nobody is signed in. The await does
        /// not return to the caller's context, so synchronous callers on the UI thread cannot
        /// deadlock.
        /// </summary>
        public static async Task<RestResponse> ExecuteRequestAsync(string resource, Method method, object body = null)
        {
            var session = SessionManager.Instance;
            using var client = new RestClient(new RestClientOptions($"{session.GetBaseUrl()}/api/"));

            var request = new RestRequest(resource, method)
                .AddHeader("Authorization", $"Bearer {session.GetIdToken()}")
                .AddHeader("X-Tenant-Id", session.GetTenantId());

            if (body != null)
            {
                request.AddStringBody(JsonConvert.SerializeObject(body), DataFormat.Json);
            }

            return await client.ExecuteAsync(request).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads the response's JSON content as T.
        /// </summary>
        public static T Deserialize<T>(RestResponse response)
        {
            return JsonConvert.DeserializeObject<T>(response.Content);
        }
    }
}
