// Stand-in for the loyalty server and the e-receipt server.
using System;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Loyalty
    {
        internal static string Token(JObject account)
        {
            throw new NotImplementedException();
        }

        internal static string WriteLog(JObject request, string authorization, string kind)
        {
            throw new NotImplementedException();
        }

        internal static string Search(JObject request, string api)
        {
            throw new NotImplementedException();
        }

        internal static string EReceipt(JObject receipt)
        {
            throw new NotImplementedException();
        }
    }
}
