using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Alnovo.App.PCL.Interfaces;
using Xamarin.Forms;

namespace Alnovo.App.PCL.Core
{
    /// <summary>
    /// Posts JSON to the portal named by the settings' Host.
    /// </summary>
    public static class Ajax
    {
        /// <summary>
        /// One client for the whole app.
        /// </summary>
        static readonly HttpClient client = new HttpClient();

        /// <summary>
        /// A refused connection or a non-success status throws; the reply is read with
        /// <see cref="Serialiser.Deserialise{T}"/>.
        /// </summary>
        public static async Task<T> Post<T>(string path, string json)
        {
            var host = new Uri(DependencyService.Get<ISettings>().Host);

            using (var content = new StringContent(json ?? string.Empty, Encoding.UTF8, "application/json"))
            using (var response = await client.PostAsync(new Uri(host, path), content))
            {
                response.EnsureSuccessStatusCode();
                return Serialiser.Deserialise<T>(await response.Content.ReadAsStringAsync());
            }
        }
    }
}
