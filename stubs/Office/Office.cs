// Stand-in for the Office type library (office.dll, namespace Microsoft.Office.Core), which no
// package registry serves. It holds only the ribbon members that the add-in uses.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
    }
}
