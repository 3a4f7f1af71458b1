/*
 * Declares the callback type the finder calls with each found controller's name and address text.
 */
namespace NativeMiniserverFinder
{
    [Windows.Foundation.Metadata.Guid(2678055162u, 29569, 21598, 85, 228, 116, 230, 40, 177, 112, 129)]
    [Windows.Foundation.Metadata.Version(16777216u)]
    public delegate void FoundMSCallback([System.Runtime.InteropServices.In] string name, [System.Runtime.InteropServices.In] string ip);
}
