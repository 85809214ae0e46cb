using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Alnovo.App.PCL.Logging;
using Xamarin.Forms;

namespace Alnovo.App.PCL.FileSharing
{
    /// <summary>
    /// Fetches a download asked for on the host ("download=true" in the query) with the web view's
    /// cookies, so that it can be saved on the device.
    /// </summary>
    public class FakeDownloadProcessor
    {
        const string DOWNLOAD = "download=true";

        readonly Uri host;

        public FakeDownloadProcessor(Uri host)
        {
            this.host = host;
        }

        public bool IsDownload(string url)
        {
            // Relative or malformed addresses are not downloads.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;

            return uri.Host.ToLower() == host.Host.ToLower() && uri.Query.ToLower().Contains(DOWNLOAD);
        }

        /// <summary>
        /// A failed fetch gives an empty Filename, so nothing is saved.
        /// </summary>
        public async Task<FakeDownloadResult> Process(string url, CookieContainer cookies)
        {
            var result = new FakeDownloadResult { InputUrl = url, Filename = string.Empty, IsBase64 = true };
            MessagingCenter.Send(this, "IsBusy", true);
            try
            {
                using (var handler = new HttpClientHandler { CookieContainer = cookies ?? new CookieContainer() })
                using (var client = new HttpClient(handler))
                using (var response = await client.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    var bytes = await response.Content.ReadAsByteArrayAsync();
                    var disposition = response.Content.Headers.ContentDisposition;
                    var filename = disposition?.FileNameStar ?? disposition?.FileName;

                    result.MimeType = response.Content.Headers.ContentType?.MediaType;
                    result.Filename = string.IsNullOrEmpty(filename)
                        ? Uri.UnescapeDataString(new Uri(url).Segments.Last().Trim('/'))
                        : filename.Trim('"');
                    result.Data = Convert.ToBase64String(bytes);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                result.Filename = string.Empty;
            }
            finally
            {
                MessagingCenter.Send(this, "IsBusy", false);
            }

            return result;
        }
    }
}
