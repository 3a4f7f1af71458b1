/*
 * Stand-in for the Windows Runtime main view and its UI dispatcher: there is no UI thread here,
 * so RunAsync runs the handler at once on the calling thread and returns a finished task.
 */
using System;
using System.Threading.Tasks;

namespace Windows.ApplicationModel.Core
{
    public static class CoreApplication
    {
        public static CoreApplicationView MainView { get; } = new CoreApplicationView();
    }

    public sealed class CoreApplicationView
    {
        public Windows.UI.Core.CoreWindow CoreWindow { get; } = new Windows.UI.Core.CoreWindow();
    }
}

namespace Windows.UI.Core
{
    public enum CoreDispatcherPriority { Normal }

    public sealed class CoreWindow
    {
        public CoreDispatcher Dispatcher { get; } = new CoreDispatcher();
    }

    public sealed class CoreDispatcher
    {
        public Task RunAsync(CoreDispatcherPriority priority, Action agileCallback)
        {
            agileCallback();
            return Task.CompletedTask;
        }
    }
}
