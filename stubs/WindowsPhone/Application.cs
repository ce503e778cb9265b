// Stand-in for the phone app's shell: the application with its root visual, the navigation frame
// (Microsoft.Phone.Controls.PhoneApplicationFrame), which keeps where it went, and the UI dispatcher
// (System.Windows.Deployment), which plainly runs the action.
using System;
using System.Windows.Threading;

namespace System.Windows
{
    public class Application
    {
        public static Application Current { get; } = new Application();

        public object RootVisual { get; set; }
    }

    public class Deployment
    {
        public static Deployment Current { get; } = new Deployment();

        public Dispatcher Dispatcher { get; } = new Dispatcher();
    }
}

namespace System.Windows.Threading
{
    public class Dispatcher
    {
        public void BeginInvoke(Action action)
        {
            action();
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame
    {
        public Uri CurrentSource { get; private set; }

        public bool Navigate(Uri source)
        {
            CurrentSource = source;
            return true;
        }
    }
}
