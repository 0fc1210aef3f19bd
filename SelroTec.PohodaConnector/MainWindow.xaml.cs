/*
 * Hidden WPF window that owns a Windows Forms tray icon and its context menu, from which the jobs,
 * settings and about windows are opened and the app is closed. GlobalApp forwards balloon messages
 * and icon changes here. ShowToolTip and the two icon setters can be called from any thread,
 * because each one re-invokes itself on the window's dispatcher when it is off the UI thread.
 * Exceptions in those three are swallowed, so a tray update never fails the caller. Only one jobs
 * window is kept at a time, tracked in a field that its Closed event clears.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using SelroTec.PohodaConnector.Data.Services;
using SelroTec.PohodaConnector.WpfComponents;
using SelroTec.PohodaConnector.WpfComponents.Windows;
using MenuItem = SelroTec.PohodaConnector.WpfComponents.WelsalorMenuItem;

namespace SelroTec.PohodaConnector
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Tray icon that lives for the whole process; ExitApp disposes it.
        /// </summary>
        readonly System.Windows.Forms.NotifyIcon _notifyIcon;
        readonly List<MenuItem> _menuItems = new List<MenuItem>();

        private delegate void ShowToolTipEvent(string message);
        private delegate void NoParamEvent();

        /// <summary>
        /// Currently open jobs window, or null, so that ShowJobsWindow can reuse it instead of
        /// opening a second one.
        /// </summary>
        PohodaJobsWindow pohodaJobswindow;

        public MainWindow()
        {
            InitializeComponent();
            // The window itself is never shown; the application lives in the tray icon.
            this.Hide();

            _notifyIcon = new System.Windows.Forms.NotifyIcon();
            _notifyIcon.Click += notifyIcon_Click;
            _notifyIcon.DoubleClick += notifyIcon_Click;
            string entryApp = Assembly.GetEntryAssembly().Location;
            // The icon file is looked up in the entry executable's folder, not the working
            // directory, so connector.ico must be shipped beside the executable.
            _notifyIcon.Icon = new System.Drawing.Icon(System.IO.Path.Combine(Path.GetDirectoryName(entryApp), "connector.ico"));
            _notifyIcon.Visible = true;

            _notifyIcon.BalloonTipTitle = "ElraTo Pohoda Connector";

            // Clicking a balloon opens or focuses the jobs window, so status messages lead to the
            // transfer list.
            _notifyIcon.BalloonTipClicked += _notifyIcon_BalloonTipClicked;

            MenuItem menuItemJobsData = new MenuItem();
            menuItemJobsData.Text = "Datové přenosy";
            menuItemJobsData.Click += this.ShowJobsWindow;
            _menuItems.Add(menuItemJobsData);

            MenuItem menuItemExit = new MenuItem();
            menuItemExit.Text = "Ukončit";
            menuItemExit.Click += this.ExitApp;
            _menuItems.Add(menuItemExit);
            MenuItem settingsItem = new MenuItem();
            settingsItem.Text = "Nastavení";
            settingsItem.Click += this.ShowSettingWindow;
            _menuItems.Add(settingsItem);
            MenuItem aboutItem = new MenuItem();
            aboutItem.Text = "O programu";
            aboutItem.Click += this.ShowAboutWindow;
            _menuItems.Add(aboutItem);


            System.Windows.Forms.ContextMenu cm = new System.Windows.Forms.ContextMenu();
            // The menu shows the items in this array's order (jobs, about, settings, exit), not in
            // the order they were added to _menuItems.
            cm.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] { menuItemJobsData, aboutItem, settingsItem, menuItemExit });
            _notifyIcon.ContextMenu = cm;

            _notifyIcon.Text = "PohodaConnector";
        }

        private void _notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            ShowJobsWindow(sender, e);
        }

        public void ShowToolTip(string message)
        {
            try
            {
                // Off the UI thread, the call re-enters itself through Dispatcher.Invoke, which
                // blocks the calling thread until the balloon has been set.
                if (this.Dispatcher.CheckAccess())
                {
                    _notifyIcon.BalloonTipText = message;
                    // 3000 is the requested display time in milliseconds.
                    _notifyIcon.ShowBalloonTip(3000);
                }
                else
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new ShowToolTipEvent(ShowToolTip), message);
            }
            catch (Exception) { }
        }

        public void SetIconAsWorking()
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    string entryApp = Assembly.GetEntryAssembly().Location;
                    // The old icon is disposed only after the new one is assigned, so the tray
                    // never points at a disposed icon; each switch loads the file from disk again.
                    var previousIcon = _notifyIcon.Icon;
                    _notifyIcon.Icon = new System.Drawing.Icon(System.IO.Path.Combine(Path.GetDirectoryName(entryApp), "connector-active.ico"));
                    previousIcon.Dispose();
                }
                else
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new NoParamEvent(SetIconAsWorking));
            }
            catch (Exception) { }
        }
        public void SetIconAsReady()
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    string entryApp = Assembly.GetEntryAssembly().Location;
                    var previousIcon = _notifyIcon.Icon;
                    _notifyIcon.Icon = new System.Drawing.Icon(System.IO.Path.Combine(Path.GetDirectoryName(entryApp), "connector.ico"));
                    previousIcon.Dispose();
                }
                else
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new NoParamEvent(SetIconAsReady));
            }
            catch (Exception) { }
        }

        void notifyIcon_Click(object sender, EventArgs e)
        {

        }

        public void ShowAboutWindow(object sender, EventArgs e)
        {
            AboutWindow win = new AboutWindow();
            win.Show();
        }

        public void ShowJobsWindow(object sender, EventArgs e)
        {
            // A second request focuses the existing window instead of opening another.
            if (pohodaJobswindow != null)
            {
                pohodaJobswindow.Focus();
                return;
            }
            pohodaJobswindow = new PohodaJobsWindow();
            pohodaJobswindow.Show();
            pohodaJobswindow.Closed += PohodaJobswindow_Closed;
        }

        private void PohodaJobswindow_Closed(object sender, EventArgs e)
        {
            // Clearing the field lets the next ShowJobsWindow create a fresh window.
            pohodaJobswindow = null;

        }

        public void ShowSettingWindow(object sender, EventArgs e)
        {
            // The empty string is passed back unchanged to SettingsSavedCallback, which ignores
            // it.
            SettingWindow win = new SettingWindow(SettingsSavedCallback, "");
            win.Show();
        }

        void SettingsSavedCallback(string empty)
        {
            GlobalApp.ShowTooltipMessage("Nastavení byla úspěšně uložena.");
        }

        public void ExitApp(object sender, EventArgs e)
        {
            // The icon is disposed first so that it is removed from the tray before the
            // application shuts down.
            _notifyIcon.Dispose();
            Application.Current.Shutdown();
        }
    }
}
