using System;
using System.Windows;
using SelroTec.PohodaConnector.Data.Services;

namespace SelroTec.PohodaConnector.WpfComponents.Windows
{
    /// <summary>
    /// Interaction logic for PohodaJobsWindow.xaml
    /// </summary>
    public partial class PohodaJobsWindow : Window
    {
        private delegate void JobsContentChangedEvent();

        public PohodaJobsWindow()
        {
            InitializeComponent();
            // Subscribes to a static event; the handler is removed when the window closes.
            GlobalApp.JobscontentChanged += JobsContentChanged;
            Closed += (sender, e) => GlobalApp.JobscontentChanged -= JobsContentChanged;
            ReloadJobs();
        }

        private void JobsContentChanged(object sender, EventArgs e)
        {
            ReloadJobs();
        }

        /// <summary>
        /// May be called from a background thread via JobscontentChanged; it then marshals itself
        /// onto the UI thread. A failure is shown in a message box, leaving the previous list shown.
        /// </summary>
        private void ReloadJobs()
        {
            try
            {
                if (this.Dispatcher.CheckAccess())
                {
                    PohodaJobRecordService service = new PohodaJobRecordService();
                    var queueItems = service.GetLastRecords();
                    // Rebuilds the list from scratch: header row first, then one JobControl per
                    // record in the order the service returns them.
                    LbQueueItems.Items.Clear();
                    LbQueueItems.Items.Add(new JobControl(null));
                    foreach (var item in queueItems)
                    {
                        LbQueueItems.Items.Add(new JobControl(item));
                    }
                }
                else
                    this.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Render, new JobsContentChangedEvent(ReloadJobs));
            }
            catch (Exception ex) { MessageBox.Show("Při načítání datových přenosů nastala chyba. " + ex.Message); }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
