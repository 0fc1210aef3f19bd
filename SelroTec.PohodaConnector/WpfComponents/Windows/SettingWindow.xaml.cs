/*
 * Edits four stored settings: the API base URL, the Pohoda executable path, the login and the
 * password. The constructor reads each one by key through SettingService. Saving writes them back
 * one by one, then calls the opener's callback with the stored parameter before closing. A browse
 * button fills the executable path from a file dialog.
 */
using System;
using System.Windows;
using Microsoft.Win32;
using SelroTec.PohodaConnector.Data.Services;

namespace SelroTec.PohodaConnector.WpfComponents.Windows
{
    /// <summary>
    /// Interaction logic for SettingWindow.xaml
    /// </summary>
    public partial class SettingWindow : Window
    {
        /// <summary>
        /// Invoked after saving with _callbackParam; it must be non-null because the save handler
        /// calls it unconditionally.
        /// </summary>
        private readonly Action<string> _callback;
        private readonly string _callbackParam;
        public SettingWindow(Action<string> callback, string callbackParam)
        {
            InitializeComponent();

            _callback = callback;
            _callbackParam = callbackParam;

            SettingService settingService = new SettingService();

            // Each box shows whatever GetSettingValueByKey returns for its key.
            TboApiBaseUrl.Text = settingService.GetSettingValueByKey("BaseUrl");
            TboPohodaExePath.Text = settingService.GetSettingValueByKey("PohodaExePath");
            TboPohodaLogin.Text = settingService.GetSettingValueByKey("PohodaLogin");
            TboPohodaPassword.Password = settingService.GetSettingValueByKey("PohodaPassword");
        }

        private void BtnSaveSettings_Click(object sender, RoutedEventArgs e)
        {
            SettingService settingService = new SettingService();
            // Whitespace and then trailing slashes are stripped, so the stored base URL never ends
            // in a slash; for example, ' host/api// ' becomes 'host/api'.
            if (!settingService.SetSettingValue("BaseUrl", TboApiBaseUrl.Text.Trim().TrimEnd('/')))
            {
                // A failed save only shows an error; the remaining settings are still written and
                // the window still closes.
                MessageBox.Show("Nastevení se nepodařilo uložit.", "Chyba", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            if (!settingService.SetSettingValue("PohodaExePath", TboPohodaExePath.Text.Trim()))
            {
                MessageBox.Show("Nastevení se nepodařilo uložit.", "Chyba", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            if (!settingService.SetSettingValue("PohodaLogin", TboPohodaLogin.Text.Trim()))
            {
                MessageBox.Show("Nastevení se nepodařilo uložit.", "Chyba", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // The password is trimmed too, so leading or trailing spaces are not stored.
            if (!settingService.SetSettingValue("PohodaPassword", TboPohodaPassword.Password.Trim()))
            {
                MessageBox.Show("Nastevení se nepodařilo uložit.", "Chyba", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            // Runs after all four save attempts, whether or not any of them failed.
            _callback.Invoke(_callbackParam);

            this.Close();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();

            // Set filter for file extension and default file extension 
            dlg.FileName = ""; // Default file name
            dlg.DefaultExt = ".exe"; // Default file extension
            dlg.Filter = "Pohoda exe (.exe)|*.exe"; // Filter files by extension

            // Show open file dialog box
            bool? result = dlg.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                // Only a confirmed dialog changes the path; cancelling leaves the text box as it
                // was.
                TboPohodaExePath.Text = dlg.FileName;
            }
        }
    }
}
