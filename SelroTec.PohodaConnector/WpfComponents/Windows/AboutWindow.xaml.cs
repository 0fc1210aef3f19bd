using System.Diagnostics;
using System.Reflection;
using System.Windows;

namespace SelroTec.PohodaConnector.WpfComponents.Windows
{
    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            // Version comes from the file version resource of this assembly, not the assembly
            // version.
            string version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            LblVersion.Content = "ElraTo Pohoda Connector" + "\n" + version + "\n" + "2024 © Example Systems, a.s." + "\n" + "www.elrato.example";
        }
    }
}
