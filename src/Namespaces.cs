// Namespaces that only a using line names; an empty declaration in this compilation is enough.
namespace ServerManager.Core { }

namespace ServerManager.Helper { }

namespace ServerManager.API { }

namespace Common.VWS { }

namespace Common.LogProcess { }

namespace VNPTAPI.Models { }
