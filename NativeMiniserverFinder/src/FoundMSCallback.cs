/*
 * Declares the callback type the finder calls with each found controller's name and address text.
 */
namespace NativeMiniserverFinder
{
    [Windows.Foundation.Metadata.Guid(2678055162u, (ushort)29569, (ushort)21598, (byte)85, (byte)228, (byte)116, (byte)230, (byte)40, (byte)177, (byte)112, (byte)129)]
    [Windows.Foundation.Metadata.Version(16777216u)]
    public delegate void FoundMSCallback([System.Runtime.InteropServices.In] string name, [System.Runtime.InteropServices.In] string ip);
}
