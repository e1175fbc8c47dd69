// Stand-in for the back office's create-transaction service: runs the VNPTAPI stand-in on egas.
using System;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Egas
    {
        internal static string CreateTransaction(JObject request)
        {
            throw new NotImplementedException();
        }
    }
}
