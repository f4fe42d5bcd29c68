using System;
using System.Security.Principal;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Threading;

namespace Helper
{
    public static class Helper
    {
        /// <summary>
        /// Runs the action on the UI dispatcher that the start initialised, queued at the given
        /// priority; at once where there is no UI dispatcher or this is its thread.
        /// </summary>
        /// <param name="sender">The object the action belongs to.</param>
        public static void RunOnUiThread(object sender, Action action, DispatcherPriority priority)
        {
            var dispatcher = DispatcherHelper.UIDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.BeginInvoke(action, priority);
        }

        public static bool IsUserAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }
    }
}
