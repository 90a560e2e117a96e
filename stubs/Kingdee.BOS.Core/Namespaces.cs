// Stand-in of the K3 Cloud platform: namespaces that the plug-in files name only in a using.
// A namespace exists in an assembly only through a type, so each holds an internal marker type.
namespace Kingdee.BOS.App.Core { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Interaction { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Metadata.ControlElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Validation { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.BusinessFlow { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.DataEntity.Metadata.FormElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Log { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Filter { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.KDThread { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.BusinessFlow.PlugIn.Args { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Metadata.ConvertElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.MulBaseData { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Report { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Contracts.Report { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Web.Handlers { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Web.Import { internal static class NamespaceMarker { } }
namespace Kingdee.K3.BD.ServiceHelper { internal static class NamespaceMarker { } }
namespace Kingdee.K3.Core.XPZ { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.ServiceHelper.BusinessSimulation { internal static class NamespaceMarker { } }
namespace Kingdee.K3.FIN.ServiceHelper.BusinessSimulation.Pre { internal static class NamespaceMarker { } }
namespace Kingdee.K3.SCM.App.Core { internal static class NamespaceMarker { } }
