/*
 * Holds one shared record of the platform, a web view flag and a capability list, which
 * ToJsonString turns into JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Xamarin.Essentials;

namespace Alnovo.App.PCL.Behaviors
{
    public class WebViewInfo
    {
        private static WebViewInfo _current = new WebViewInfo();
        public static WebViewInfo Current => _current;

        public string Platform { get; set; }

        public bool IsWebView { get; set; }

        public List<string> Capabilities = new List<string>();

        public WebViewInfo()
        {
            // Current is built once, so it reports the platform read from Xamarin.Essentials on
            // first use, along with the two fixed capabilities.
            this.Platform = DeviceInfo.Platform.ToString();
            this.IsWebView = true;

            Capabilities.Add("Basic");
            Capabilities.Add("Download");
        }

        public string ToJsonString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
