/*
 * Static hub that lets other code reach the single tray window without holding a reference: Init
 * stores the MainWindow, and the message and icon helpers forward to it, so Init must run before
 * any of them. JobscontentChanged is a process-wide event that FirePohodaJobsChanged raises so
 * that open job lists reload.
 */
using System;
using System.Windows;
using SelroTec.PohodaConnector.Data.Services;
using SelroTec.PohodaConnector.WpfComponents.Windows;

namespace SelroTec.PohodaConnector
{
    public static class GlobalApp
    {
        public static MainWindow MainWindow { get; set; }

        public static event EventHandler JobscontentChanged;

        public static void Init(MainWindow mw)
        {
            MainWindow = mw;
        }

        public static void ShowTooltipMessage(string message)
        {
            MainWindow.ShowToolTip(message);
        }
        public static void ShowErrorMessage(string message)
        {
            // Uses the same balloon tip as ShowTooltipMessage.
            MainWindow.ShowToolTip(message);
        }

        public static void SetReadyIcon()
        {
            MainWindow.SetIconAsReady();
        }

        public static void SetWorkingIcon()
        {
            MainWindow.SetIconAsWorking();
        }

        public static void ExitApp()
        {
            MainWindow.ExitApp(null, null);
        }

        public static void FirePohodaJobsChanged()
        {
            // Raised with a null sender and null args, and the check skips the call when nobody
            // has subscribed.
            if (JobscontentChanged != null)
                JobscontentChanged(null, null);
        }
    }
}
