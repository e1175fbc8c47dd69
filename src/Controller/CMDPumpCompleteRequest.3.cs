using Common.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ServerManager.Models;
using ServerManager.Utilities;
using VNPTAPI.Utilities;

namespace ServerManager.Controller
{
    partial class CMDPumpCompleteRequest
    {
    }
}
