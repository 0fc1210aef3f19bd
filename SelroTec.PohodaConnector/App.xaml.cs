/*
 * Runs a single-instance WPF background app that turns startup protocol arguments into queued
 * Pohoda job records and processes that queue on a timer. A token argument flows through
 * SaveNewRecord, then an API call that yields a JWT and calls GetPohodaJobFromApi, then another
 * API call that yields a record and calls SaveNewRecordToDb. Independently, a one-second timer
 * triggers ProcessOneRecord, and the completion callback OneRecordProcessed reports the result to
 * the server and restarts the timer. ProcessParams runs before the mutex check, so a second launch
 * still queues its token before it exits.
 */
using SelroTec.PohodaConnector.Data.Entities;
using SelroTec.PohodaConnector.Data.Services;
using SelroTec.PohodaConnector.WpfComponents.Windows;
using System;
using System.Threading;
using System.Timers;
using System.Web;
using System.Windows;
using Application = System.Windows.Application;

namespace SelroTec.PohodaConnector
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds the named mutex for the lifetime of the app so later launches can detect this
        /// instance.
        /// </summary>
        private Mutex myMutex;
        private static System.Timers.Timer _timer;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            GlobalApp.Init(new MainWindow());

            // The schema check in ProcessParams runs before any token is saved.
            ProcessParams(e);

            // With explicit shutdown, closing the last window does not end the process; only
            // GlobalApp.ExitApp or another explicit shutdown does.
            Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            bool aIsFirstAppInstance;
            // The mutex name is shared by every launch, and aIsFirstAppInstance is false when
            // another process already owns it.
            myMutex = new Mutex(true, "SelroTec.PohodaConnector", out aIsFirstAppInstance);

            if (!aIsFirstAppInstance)
            {
                //Jiz je spusteny

                GlobalApp.ExitApp();
                return;
            }

            // The timer fires every 1000 ms, but each handler stops it and only the completion
            // callback restarts it.
            _timer = new System.Timers.Timer(1000);
            _timer.Elapsed += ProcessOneRecord;

            _timer.Start();

            GlobalApp.ShowTooltipMessage("Aplikace úspěšně spuštěna");
        }

        public void ProcessParams(StartupEventArgs e)
        {

            //Kontroly DB schematu
            var aDbSchema = new BaseService();
            aDbSchema.EnsureDbSchema();

            if (e.Args.Length != 0)
            {
                var aProtoArgs = e.Args[0].Split(new string[] { "://" }, StringSplitOptions.RemoveEmptyEntries);
                if (aProtoArgs.Length > 1)
                {
                    string[] aArgs;
                    if (aProtoArgs[1].EndsWith("/"))
                    {
                        aArgs = HttpUtility.UrlDecode(aProtoArgs[1].Substring(0, aProtoArgs[1].Length - 1)).Split('|');
                    }
                    else
                    {
                        aArgs = HttpUtility.UrlDecode(aProtoArgs[1]).Split('|');
                    }

                    foreach (var item in aArgs)
                    {
                        if (item.StartsWith("t-"))
                        {
                            //Token
                            var aToken = item.Substring(2);
                            SaveNewRecord(aToken);
                        }
                        else if (item.StartsWith("m-"))
                        {
                            GlobalApp.ShowTooltipMessage(item.Substring(2));
                        }
                    }
                }
            }
        }



        private void SaveNewRecord(string preloginToken)
        {
            var aSettingService = new SettingService();
            var aBaseUrl = aSettingService.GetSettingValueByKey("BaseUrl");
            // Without a BaseUrl the API is not called, and the token is handed to the settings
            // window instead.
            if (string.IsNullOrWhiteSpace(aBaseUrl))
            {
                //Musi nastavit aplikaci
                System.Windows.MessageBox.Show("Po nainstalování je třeba provést nastavení programu ElraTo Pohoda Connector.");

                var aWin = new SettingWindow(SaveNewRecord, preloginToken);
                aWin.Show();

                return;
            }

            var aApiService = new Data.Api();
            // GetPohodaJobFromApi receives the JWT returned for this token.
            aApiService.GetJwtFromPreloginToken(aBaseUrl, preloginToken, GetPohodaJobFromApi);
        }

        private void GetPohodaJobFromApi(string jwt)
        {
            var aSettingService = new SettingService();
            var aBaseUrl = aSettingService.GetSettingValueByKey("BaseUrl");
            if (string.IsNullOrWhiteSpace(aBaseUrl))
            {
                var aWin = new SettingWindow(GetPohodaJobFromApi, jwt);
                aWin.Show();

                return;
            }

            var aApiService = new Data.Api();
            // SaveNewRecordToDb receives the job record built from the API response.
            aApiService.GetPohodaJob(aBaseUrl, jwt, SaveNewRecordToDb);

        }

        private void SaveNewRecordToDb(PohodaJobRecord record)
        {
            var aPohodaJobRecordService = new PohodaJobRecordService();
            // On failure, the service's last exception text is appended to the error message and
            // nothing is announced.
            if (!aPohodaJobRecordService.InsertPohodaJobRecord(record))
            {
                MessageBox.Show("Datový přenos se nepodařilo založit." + aPohodaJobRecordService.GetLastException(), "Chyba SQL", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            GlobalApp.ShowTooltipMessage("Datový přenos byl zařazen do fronty ke zpracování.");
        }

        void ProcessOneRecord(object sender, ElapsedEventArgs e)
        {
            // The timer is stopped first so that a new tick cannot start another pass while this
            // record is still being processed.
            _timer.Stop();

            var aPohodaJobRecordService = new PohodaJobRecordService();
            aPohodaJobRecordService.ProcessOneRecord(OneRecordProcessed);
        }

        void OneRecordProcessed(bool hasChanges, PohodaJobRecord record)
        {
            var aApiService = new Data.Api();

            // A null record means no record was returned for this pass, so nothing is sent back to
            // the server.
            if (record != null)
            {
                aApiService.SavePohodaJobResult(record);
                GlobalApp.ShowTooltipMessage("Datový přenos byl ukončen a výsledek vrácen na server.");
            }

            // hasChanges is checked separately from the record, so job-change notifications can
            // fire even when no result was sent.
            if (hasChanges)
            {
                GlobalApp.FirePohodaJobsChanged();
                GlobalApp.SetReadyIcon();
            }


            _timer.Start();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only the exception message is shown; this handler does not stop the process from
            // terminating.
            MessageBox.Show(((Exception)e.ExceptionObject).Message);
        }

    }
}
