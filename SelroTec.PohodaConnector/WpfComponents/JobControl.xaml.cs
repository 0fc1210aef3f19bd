/*
 * One row of the jobs list. A null job makes the control a header row with column captions and no
 * detail button. Otherwise the labels show the job's id, module, type, processing time and
 * outcome, and the detail button opens the job's DetailSeoUrl.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SelroTec.PohodaConnector.Data.Entities;

namespace SelroTec.PohodaConnector.WpfComponents
{
    /// <summary>
    /// Interaction logic for JobControl.xaml
    /// </summary>
    public partial class JobControl : UserControl
    {
        private PohodaJobRecord _job;
        public JobControl(PohodaJobRecord pohodaJob)
        {
            InitializeComponent();
            _job = pohodaJob;

            if (pohodaJob == null)
            {
                LblId.Content = "ID";
                LblResult.Content = "Stav";
                LblProcessed.Content = "Datum";
                LblModuleName.Content = "Modul";
                LblTypeName.Content = "Typ";
                BtnNavigateDetail.Visibility = Visibility.Hidden;
                return;
            }

            LblId.Content = pohodaJob.OriginalId;
            // An unprocessed job reads as pending, with an error note if HasError is already set.
            LblResult.Content = pohodaJob.HasError ? "Při importu nastala chyba." : "";
            LblProcessed.Content = "Čekající";
            LblModuleName.Content = pohodaJob.ModuleName;
            LblTypeName.Content = pohodaJob.TypeName;

            // Once Processed has a value, the date and time replace the pending text and the
            // result becomes error or done.
            if (pohodaJob.Processed.HasValue)
            {
                LblProcessed.Content = pohodaJob.Processed.Value.ToString("dd.MM.yyyy HH:mm:ss");
                LblResult.Content = pohodaJob.HasError ? "Chyba" : "Hotovo";
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Header rows have no job, so the click is ignored.
            if (_job == null) return;

            // Process.Start passes the URL to the shell to open.
            Process.Start(_job.DetailSeoUrl);
        }
    }
}
