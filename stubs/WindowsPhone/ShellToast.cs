// Stand-in for the phone's system toast (Microsoft.Phone.Shell.ShellToast): Show prints it and keeps
// it as the last one shown.
using System;

namespace Microsoft.Phone.Shell
{
    public class ShellToast
    {
        public static ShellToast LastShown { get; private set; }

        public string Title { get; set; }

        public string Content { get; set; }

        public Uri NavigationUri { get; set; }

        public void Show()
        {
            Console.WriteLine("Toast: {0} | {1} -> {2}", Title, Content, NavigationUri);
            LastShown = this;
        }
    }
}
