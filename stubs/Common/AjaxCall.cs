// Stand-in for the outside library Common (Common.Utilities.AjaxCall): HTTP calls to the outside servers.
using System;

namespace Common.Utilities
{
    public static class AjaxCall
    {
        public static string webRequest(string url, string data, string token, string method, string contentType, int timeout, ref string error)
        {
            throw new NotImplementedException();
        }
    }
}
