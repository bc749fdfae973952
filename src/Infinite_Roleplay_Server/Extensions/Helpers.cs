/*
 * Fetches web pages and images and turns objects and bitmaps into bytes. GetURLImageBytes chains
 * the pieces: GetURLImageLink reads a page's og:image link, getImageFromURL downloads that image,
 * and BitmapToByteArray encodes it. Every page request and redirect hop first passes IsPublicHost,
 * which accepts only http or https hosts whose resolved addresses all lie outside loopback,
 * private, link-local, shared and multicast ranges.
 */
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Io;
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace Infinite_Roleplay_Server.Extensions
{
    class Helpers
	{
		/// <summary>
		/// Serializes the given object
		/// </summary>
		/// <param name="obj">The object that requires serialization</param>
		/// <returns></returns>
		public static byte[] ObjectToByteArray(object obj)
        {
            // BinaryFormatter writes the whole object graph, and Serialize throws if obj or
            // anything it references is not serializable.
            BinaryFormatter bf = new BinaryFormatter();
            using (var ms = new MemoryStream())
            {
                bf.Serialize(ms, obj);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Converts a bitamp image to a byte array
        /// </summary>
        /// <param name="imageIn"></param>
        /// <returns></returns>
        public static byte[] BitmapToByteArray(Bitmap imageIn)
        {
            using (var ms = new MemoryStream())
            {
                // Encodes in the format the bitmap was loaded with, so a PNG download comes back
                // as PNG bytes.
                imageIn.Save(ms, imageIn.RawFormat);
                return ms.ToArray();
            }
        }

        public static Bitmap getImageFromURL(string sURL)
        {
            Uri address = new Uri(sURL);
            HttpWebResponse webResponse;
            // Redirects are followed here rather than by the request, so each hop's host is
            // checked before it is contacted.
            int redirects = 0;
            while (true)
            {
                if (!IsPublicHost(address))
                {
                    throw new WebException("The address " + address + " cannot be loaded.");
                }
                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(address);
                webRequest.Method = "GET";
                webRequest.AllowAutoRedirect = false;
                webResponse = (HttpWebResponse)webRequest.GetResponse();
                int status = (int)webResponse.StatusCode;
                string location = webResponse.Headers[HttpResponseHeader.Location];
                // A 3xx is followed only when it has a Location header and the count is under the
                // request's redirect limit; otherwise the loop ends with that response.
                if (status >= 300 && status < 400 && location != null && redirects < webRequest.MaximumAutomaticRedirections)
                {
                    webResponse.Close();
                    address = new Uri(address, location);
                    redirects++;
                    continue;
                }
                break;
            }
            // The bitmap reads from its stream for as long as it lives, so it gets a copy of the
            // body, and the response is closed first. The Bitmap constructor throws
            // ArgumentException when the body is not a readable image.
            MemoryStream body = new MemoryStream();
            webResponse.GetResponseStream().CopyTo(body);
            webResponse.Close();
            // Rewinds the copy, which CopyTo left at its end, so the Bitmap reads from the first
            // byte.
            body.Position = 0;
            Bitmap img = new Bitmap(body);

            return img;
        }

        public static async Task<string> GetURLImageLink(string url)
        {
            string imageLink = "";
            // The filter runs IsPublicHost on each request the loader makes, the page itself
            // included.
            var config = Configuration.Default.WithDefaultLoader(new LoaderOptions { Filter = request => IsPublicHost(request.Address.Href) });
            var document = await BrowsingContext.New(config).OpenAsync(url);

            var metaTags = document.QuerySelectorAll("meta");
            foreach(var metaTag in metaTags)
            {
                // Only the first meta tag whose property is og:image counts; its content attribute
                // is returned as written, and a page without one gives an empty string.
                if(metaTag.GetAttribute("property") == "og:image")
                {
                    imageLink = metaTag.GetAttribute("content");
                    return await Task.Run(() => imageLink);
                }
            }
            return await Task.Run(() => imageLink);
        }

        /// <summary>
        /// The page's og:image as bytes. A page with no og:image, or one that does not load, gives
        /// an empty image.
        /// </summary>
        public static async Task<byte[]> GetURLImageBytes(string url)
        {
            string imageLink = await GetURLImageLink(url);
            // An empty link skips the download and gives a zero-length array.
            return imageLink == "" ? new byte[0] : BitmapToByteArray(getImageFromURL(imageLink));
        }

        public static async Task<string> GetURLTitle(string url)
        {
            var config = Configuration.Default.WithDefaultLoader(new LoaderOptions { Filter = request => IsPublicHost(request.Address.Href) });
            var document = await BrowsingContext.New(config).OpenAsync(url);

            string title = document.Title;
            return await Task.Run(() => title);
        }

        public static async Task<string> FetchURLImage(string Message)
        {
            // Removes the url tag markers before splitting on spaces, then checks the words in
            // order.
            string newMessage = Message.Replace("[url=", "").Replace("[/url]", "");
            string[] words = newMessage.Split(' ');
            string urlLink = "";
            foreach (string word in words)
            {
                string url = "";
                if (word.StartsWith("https://"))
                {
                    url = await GetURLImageLink(word);
                    urlLink = url;
                    if (url.Length > 0)
                    {
                        return await Task.Run(() => urlLink);
                    }
                }
            }
            return await Task.Run(() => urlLink);
        }

        private static bool IsPublicHost(string url)
        {
            Uri address;
            // A string that is not an absolute URI, such as a relative path, is rejected before
            // any DNS lookup.
            return Uri.TryCreate(url, UriKind.Absolute, out address) && IsPublicHost(address);
        }

        private static bool IsPublicHost(Uri address)
        {
            if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
                return false;
            IPAddress[] addresses;
            try
            {
                addresses = Dns.GetHostAddresses(address.DnsSafeHost);
            }
            catch (Exception)
            {
                return false;
            }
            if (addresses.Length == 0)
                return false;
            // Every resolved address must pass; a single private address rejects the whole host.
            foreach (IPAddress entry in addresses)
            {
                // IPv4-mapped IPv6 addresses are unwrapped so the IPv4 range checks apply to them.
                IPAddress ip = entry.IsIPv4MappedToIPv6 ? entry.MapToIPv4() : entry;
                byte[] b = ip.GetAddressBytes();
                if (IPAddress.IsLoopback(ip) || ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast)
                    return false;
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    if (b[0] == 0 || b[0] == 10 || b[0] == 127 || b[0] >= 224
                        || (b[0] == 169 && b[1] == 254)
                        || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
                        || (b[0] == 192 && b[1] == 168)
                        || (b[0] == 100 && b[1] >= 64 && b[1] <= 127))
                        return false;
                }
                else if (ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    // Masking the last bit of the first byte matches fc00::/7: 0xFD & 0xFE gives
                    // 0xFC. The unspecified address :: is rejected too.
                    if ((b[0] & 0xFE) == 0xFC || ip.Equals(IPAddress.IPv6Any))
                        return false;
                }
            }
            return true;
        }
    }
}
