/*
 * Makes each request from this web client ask for gzip or deflate responses and unpack them
 * automatically.
 */
using System;
using System.Net;

namespace InstallerUtils
{
    public class GZipWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            HttpWebRequest request = (HttpWebRequest)base.GetWebRequest(address);
            // Callers then get already decompressed bytes or text.
            request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            return request;
        }
    }
}
