// Libraries of the product that files import but use nothing of yet; each namespace is declared here
// so that those using directives stand.
namespace BACommon
{
    /// <summary>
    /// A using directive needs its namespace to exist, and a namespace exists only while it holds a
    /// type, so this empty class is that type. Being static, it can't be created, and being
    /// internal, it is not seen outside this assembly.
    /// </summary>
    internal static class NamespaceOfTheProduct { }
}

namespace BackGroundGPLib
{
    /// <summary>
    /// The class name repeats in every namespace without clashing because each full name differs;
    /// an ambiguity would arise only if code named NamespaceOfTheProduct unqualified while
    /// importing two of these namespaces.
    /// </summary>
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BackGroundGP
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.DS
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAAlgorithms
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAEssentials
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.Classes
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.RetailOutput
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Common.Layers
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.GpFunctions.properties
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.ReportingCore
{
    internal static class NamespaceOfTheProduct { }
}

namespace esriBA.Controls
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BABusinessObjects
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Command
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Routines
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BAReportTemplates
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BAInterfaces.BAInterfacesLib
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.Controls.ReportItems.ProfileReportItemData
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.InformationEngine
{
    internal static class NamespaceOfTheProduct { }
}

namespace BAChart
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.GUI.AFL
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.BackgroundProcessor
{
    internal static class NamespaceOfTheProduct { }
}

namespace dalraRa.MsgReportData
{
    /// <summary>
    /// A namespace added here needs the same empty class, or a using directive naming it fails to
    /// compile.
    /// </summary>
    internal static class NamespaceOfTheProduct { }
}
