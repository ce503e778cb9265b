// Stand-in for the phone's vibration motor (Microsoft.Devices.VibrateController): Start prints it.
using System;

namespace Microsoft.Devices
{
    public class VibrateController
    {
        public static VibrateController Default { get; } = new VibrateController();

        public void Start(TimeSpan duration)
        {
            Console.WriteLine("Vibrate: {0} ms", duration.TotalMilliseconds);
        }
    }
}
