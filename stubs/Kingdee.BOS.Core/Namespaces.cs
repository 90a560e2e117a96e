// Stand-in of the K3 Cloud platform: namespaces that the plug-in files name only in a using.
// A namespace exists in an assembly only through a type, so each holds an internal marker type.
namespace Kingdee.BOS.App.Core { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Interaction { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.SqlBuilder { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Metadata.ControlElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.Validation { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Core.BusinessFlow { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.DataEntity.Metadata.FormElement { internal static class NamespaceMarker { } }
namespace Kingdee.BOS.Log { internal static class NamespaceMarker { } }
