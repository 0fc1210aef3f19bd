/*
 * Stores job records in the local PohodaJob table and runs the oldest pending one through the
 * configured external executable. ProcessOneRecord takes the lowest Id with Processed null, saves
 * an in-progress message, writes XmlRequest to requests/<Guid>.xml, writes pohoda.ini pointing at
 * the request and response files, starts the executable with /xml, login, password and ini path,
 * waits for it to exit and reads the response as windows-1250. Once the run has started, every
 * outcome sets Processed so the record leaves the queue; the executable path and credentials come
 * from SettingService.
 */
using SelroTec.PohodaConnector.Data.Entities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows.Forms;

namespace SelroTec.PohodaConnector.Data.Services
{
    public class PohodaJobRecordService : BaseService
    {
        public bool InsertPohodaJobRecord(PohodaJobRecord  record)
        {
            return Db.InsertEntity(record);
        }

        public bool UpdatePohodaJobRecord(PohodaJobRecord record)
        {
            return Db.UpdateEntity(record);
        }

        /// <summary>
        /// Newest first, at most 20 rows.
        /// </summary>
        public List<PohodaJobRecord> GetLastRecords()
        {
            return Db.GetEntityList<PohodaJobRecord>("SELECT * FROM PohodaJob ORDER BY ID DESC  LIMIT 20");
        }

        /// <summary>
        /// Oldest first, matching the order ProcessOneRecord picks them in.
        /// </summary>
        public List<PohodaJobRecord> GetUnprocessedRecords()
        {
            return Db.GetEntityList<PohodaJobRecord>("SELECT * FROM PohodaJob WHERE Processed IS NULL ORDER BY ID ASC");
        }


        /// <summary>
        /// callback gets (false, null) when nothing is pending or the run cannot start (failed
        /// save, missing settings, ini error); the record then keeps Processed null and is picked
        /// again next time. It gets (true, record) once Processed has been set.
        /// </summary>
        public void ProcessOneRecord(Action<bool, PohodaJobRecord> callback)
        {
            var record = Db.GetEntity<PohodaJobRecord>("SELECT * FROM PohodaJob WHERE Processed IS NULL ORDER BY ID ASC LIMIT 1");

            if(record == null)
            {
                callback(false, null);
                return;
            }

            // Saved before the long wait so that, after FirePohodaJobsChanged, the record shows as
            // running.
            record.ResultMessage = "Import právě běží";

            if(!this.UpdatePohodaJobRecord(record))
            {
                MessageBox.Show("Při ukládání datového přenosu nastala chyba. " + this.GetLastException() );
                callback(false, null);
                return;
            }

            GlobalApp.SetWorkingIcon();
            GlobalApp.FirePohodaJobsChanged();

            SettingService srv = new SettingService();
            var pohodaExePath = srv.GetSettingValueByKey(SettingService.SettingKeyPohodaExePath);
            var pohodaLogin = srv.GetSettingValueByKey(SettingService.SettingKeyPohodaLogin);
            var pohodaPassword = srv.GetSettingValueByKey(SettingService.SettingKeyPohodaPassword);

            // No message is shown here; the record keeps the in-progress text and stays pending.
            if ( string.IsNullOrWhiteSpace(pohodaExePath) || string.IsNullOrWhiteSpace(pohodaLogin) || string.IsNullOrWhiteSpace(pohodaPassword) )
            {
                callback(false, null);
                return;
            }


            var iniPath = Path.Combine(this.GetBaseAppAppDataPath(), "pohoda.ini");
            var requestFile = Path.Combine(this.GetBaseAppAppDataPath(), "requests/" + record.Guid + ".xml");
            var responseFile = Path.Combine(this.GetBaseAppAppDataPath(), "responses/" + record.Guid + ".xml");

            // A Guid such as "../x" resolves to a file outside requests, so the record is closed
            // with an error and Processed set, which keeps it from being retried.
            if (!IsInFolder(requestFile, Path.Combine(this.GetBaseAppAppDataPath(), "requests"))
                || !IsInFolder(responseFile, Path.Combine(this.GetBaseAppAppDataPath(), "responses")))
            {
                record.HasError = true;
                record.ResultMessage = "Neplatný identifikátor přenosu.";
                record.Processed = DateTime.Now;
                if (!this.UpdatePohodaJobRecord(record))
                {
                    MessageBox.Show("Při ukládání datového přenosu nastala chyba. " + this.GetLastException());
                }
                callback(true, record);
                return;
            }

            var requestPath = Path.GetDirectoryName(requestFile);
            if (!Directory.Exists(requestPath))
            {
                Directory.CreateDirectory(requestPath);
            }
            var responsePath = Path.GetDirectoryName(responseFile);
            if (!Directory.Exists(responsePath))
            {
                Directory.CreateDirectory(responsePath);
            }

            // false overwrites any earlier file with the same Guid instead of appending.
            using (StreamWriter sw = new StreamWriter(requestFile, false))
            {
                sw.Write(record.XmlRequest);
            }

            // On failure the record stays pending, just as with missing settings.
            if (!this.CreateIni(requestFile, responseFile, iniPath, record.CheckDuplicity, record.PohodaDb))
            {
                callback(false, null);
                return;
            }

          
            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = pohodaExePath;
            info.Arguments = $"/xml \"{pohodaLogin}\" \"{pohodaPassword}\" \"{iniPath}\"";
            // last.bat stays in the app data folder, so the password is not written into it.
            using (StreamWriter sw = new StreamWriter(Path.Combine(GetBaseAppAppDataPath(), "last.bat"), false))
            {
                sw.Write("\"" + info.FileName + "\"" + $"/xml \"{pohodaLogin}\" \"*****\" \"{iniPath}\"");
            }

            try
            {
                using (var proc = Process.Start(info))
                {
                    // Blocks the calling thread with no timeout until the executable exits.
                    proc.WaitForExit();

                    try
                    {

                        // A missing or unreadable response file throws here and is handled as a
                        // failed import.
                        using (StreamReader response = new StreamReader(responseFile, Encoding.GetEncoding("windows-1250")))
                        {
                            record.XmlResponse = response.ReadToEnd();
                        }

                    } catch (Exception ex)
                    {
                        record.HasError = true;
                        record.ResultMessage = "Při čtení výsledku importu nastala chyba. " + ex.Message;
                        record.Processed = DateTime.Now;
                        if (!this.UpdatePohodaJobRecord(record))
                        {
                            MessageBox.Show("Při ukládání datového přenosu nastala chyba. " + this.GetLastException());
                        }
                        MessageBox.Show("\"Při čtení výsledku importu nastala chyba." + ex.Message);

                        // Within this method only this branch posts the result to the server; its
                        // return value is ignored.
                        Api api = new Api();
                        api.SavePohodaJobResult(record);
                        
                        GlobalApp.ShowTooltipMessage("Import přenosu byl ukončen.");

                        callback(true, record);
                        return;
                    }

                    // Success here means the response file could be read; the process exit code is
                    // not consulted.
                    record.Processed = DateTime.Now;
                    record.HasError = false;
                    record.ResultMessage = "Import proběhl.";
                    if (!this.UpdatePohodaJobRecord(record))
                    {
                        MessageBox.Show("Při ukládání datového přenosu nastala chyba. " + this.GetLastException());
                    }
                }

            }
            catch (Exception ex)
            {
                // Reached when Process.Start throws, for example for a bad executable path, or on
                // any other exception in the run not caught above.
                record.HasError = true;
                record.ResultMessage = "Volání importu skončilo chybou. " + ex.Message;
                record.Processed = DateTime.Now;
                if (!this.UpdatePohodaJobRecord(record))
                {
                    MessageBox.Show("Při ukládání datového přenosu nastala chyba. " + this.GetLastException());
                }

                MessageBox.Show("Volání importu skončilo chybou! " + ex.Message);
                callback(true, record);
                return;
            }

            callback(true, record);

        }

        /// <summary>
        /// The folder is normalized to end in exactly one separator; the file must start with it
        /// and its own directory must equal it. Example: requests\abc.xml passes, while
        /// requests\sub\abc.xml has the directory requests\sub\ and fails. Paths that GetFullPath
        /// rejects return false.
        /// </summary>
        private static bool IsInFolder(string filePath, string folder)
        {
            try
            {
                var folderFull = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var fileFull = Path.GetFullPath(filePath);
                return fileFull.StartsWith(folderFull, StringComparison.OrdinalIgnoreCase)
                    && Path.GetDirectoryName(fileFull).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar == folderFull;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes the ini that the executable reads: {0} request path, {1} response path, {2}
        /// check_duplicity as 1 or 0, {3} database name. Returns false after showing a message box
        /// if writing fails.
        /// </summary>
        private bool CreateIni(string requestFile, string responseFile, string iniPath, bool checkDuplicity, string databaseName)
        {
            try
            {
                //note: input required with Windows backslashes
                //response parameter determines path to file answer returned from software Pohoda

                var iniContent = @"[XML]
input_xml={0}
response_xml={1}
database={3}
check_duplicity={2}
format_output=1";

                // The paths come from Path.Combine with "requests/" and "responses/", so
                // ...\requests/abc.xml becomes ...\requests\abc.xml.
                var requestPath = requestFile.Replace(@"/", @"\");
                var responsePath = responseFile.Replace(@"/", @"\");

                iniContent = string.Format(iniContent, requestPath, responsePath, (checkDuplicity ? "1" : "0"), databaseName);

                using (StreamWriter sw = new StreamWriter(iniPath, false))
                {
                    sw.Write(iniContent);
                }
            }catch(Exception ex)
            {
                MessageBox.Show("Nepodařilo se vytvořit ini soubor!" + ex.Message);
                return false;
            }

            return true;
        }


    }
}
