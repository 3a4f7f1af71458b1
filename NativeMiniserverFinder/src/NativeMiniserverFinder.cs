/*
 * Declares the Windows Runtime surface of the controller finder: an activatable class whose
 * methods are reached through an interface only it implements, plus delegate types used for log
 * and stop callbacks. MSFinder hands each call on to a MiniserverFinder, which holds the behaviour.
 */
namespace NativeMiniserverFinder
{
    /// <summary>
    /// Activatable lets callers construct the class directly, while the Both threading model and
    /// Agile marshaling allow an instance to be called from any thread without a proxy.
    /// </summary>
    [Windows.Foundation.Metadata.Version(16777216)]
    [Windows.Foundation.Metadata.Activatable(16777216)]
    [Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    public sealed class MSFinder : IMSFinderClass, Windows.Foundation.IStringable
    {
        readonly MiniserverFinder finder = new MiniserverFinder();

        // Methods
        public void LogToJS(string msg) => finder.LogToJS(msg);
        public void setLogCallback(NativeMiniserverFinder.JSLogCallback lcallback) => finder.setLogCallback(lcallback);
        public void startFinder(NativeMiniserverFinder.FoundMSCallback callback) => finder.startFinder(callback);
        public void stopFinder(NativeMiniserverFinder.StopSearchCallback callback) => finder.stopFinder(callback);
        /// <summary>
        /// Implemented explicitly, so it is reachable only through the IStringable interface, not
        /// as a public class member.
        /// </summary>
        string Windows.Foundation.IStringable.ToString() => ToString();
    }

    /// <summary>
    /// ExclusiveTo ties this interface to MSFinder alone, and the Guid is its identity at the
    /// Windows Runtime boundary.
    /// </summary>
    [Windows.Foundation.Metadata.Version(16777216)]
    [Windows.Foundation.Metadata.ExclusiveTo(typeof(NativeMiniserverFinder.MSFinder))]
    [Windows.Foundation.Metadata.Guid(0xfce2297b, 0xd82b, 0x590c, 0x57, 0xaa, 0x63, 0xd0, 0x95, 0x54, 0x76, 0x1f)]
    internal interface IMSFinderClass
    {
        // Methods
        void LogToJS(string msg);
        void setLogCallback(NativeMiniserverFinder.JSLogCallback lcallback);
        void startFinder(NativeMiniserverFinder.FoundMSCallback callback);
        void stopFinder(NativeMiniserverFinder.StopSearchCallback callback);
    }

    /// <summary>
    /// Windows Runtime delegates need their own Guid to cross the component boundary.
    /// </summary>
    [Windows.Foundation.Metadata.Version(16777216)]
    [Windows.Foundation.Metadata.Guid(0x7c410489, 0x128e, 0x53c9, 0x49, 0x22, 0x73, 0x3e, 0x0f, 0xb6, 0xa6, 0x20)]
    public delegate void JSLogCallback(string msg);

    [Windows.Foundation.Metadata.Version(16777216)]
    [Windows.Foundation.Metadata.Guid(0x6563a2af, 0x21b8, 0x51b7, 0x78, 0xa0, 0x93, 0x5c, 0x8b, 0xdb, 0xb8, 0x4c)]
    public delegate void StopSearchCallback(bool finished);
}
