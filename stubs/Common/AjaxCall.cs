// Stand-in for the outside library Common (Common.Utilities.AjaxCall): HTTP calls to the outside servers.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Common.Utilities
{
    public static class AjaxCall
    {
        /// <summary>
        /// Sends data to url (Bearer token when one is given) and answers the reply's body. A failure (no
        /// answer, time-out, HTTP error) answers "" and leaves its text in error.
        /// </summary>
        public static string webRequest(string url, string data, string token, string method, string contentType, int timeout, ref string error)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                request.ContentType = contentType;
                request.Timeout = timeout;
                request.ReadWriteTimeout = timeout;
                if (!String.IsNullOrEmpty(token))
                    request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                if (data != null)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(data);
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                }
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                using (StreamReader reader = new StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
                    error = e.Message + " " + reader.ReadToEnd();
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            return "";
        }
    }
}
