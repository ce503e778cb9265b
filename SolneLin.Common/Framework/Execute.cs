/*
 * Queues an action on the UI dispatcher and returns without waiting for it to run.
 */
using System;
using System.Windows;

namespace SolneLin.Common.Framework
{
    public static class Execute
    {
        public static void ExecuteOnUIThread(Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }
    }
}
