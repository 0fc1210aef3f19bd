/*
 * Client for the server's PohodaConnectorApi endpoints. Each call posts form fields with
 * WebClient.UploadValues, decodes the UTF-8 JSON body with Json.NET into a JsonResponse-derived
 * type, and reports any failure through GlobalApp.ShowErrorMessage instead of throwing. The calls
 * run in sequence: a prelogin token is exchanged for a JWT, that JWT fetches a job that is turned
 * into a local PohodaJobRecord, and the JWT stored on the record is later sent back with the
 * result. Callbacks run only on success; on any failure they are not called at all.
 */
using SelroTec.PohodaConnector.Data;
using SelroTec.PohodaConnector.Data.Entities;
using SelroTec.PohodaConnector.Data.Services;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace SelroTec.PohodaConnector.Data
{
    public class Api
    {
        /// <summary>
        /// Shared envelope: Success decides whether the payload is used or Message is shown to the
        /// user.
        /// </summary>
        public class JsonResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; }
        }
        /// <summary>
        /// Only Data.Token is read by the code here; Name is deserialized but not used.
        /// </summary>
        public class AuthentificateResponse : JsonResponse
        {
            public DataObj Data { get; set; }
            public class DataObj
            {
                public string Token { get; set; }
                public string Name { get; set; }
            }
        }

        public class GetPohodaJobResponse : JsonResponse
        {
            /// <summary>
            /// Server-side job shape. GetPohodaJob copies only part of it into PohodaJobRecord;
            /// status, user and module ids, the counts and the timestamps are not carried over.
            /// </summary>
            public class PohodaJob : Welsalor.DbManager.BaseEntity
            {
                public int Id { get; set; }
                /// <summary>
                /// Název typu původní funcionalty
                /// </summary>
                public string PohodaJobTypeName { get; set; }
                /// <summary>
                /// Název modulu, v rámci kterého probíhá původní operace
                /// </summary>
                public string ModuleName { get; set; }
                /// <summary>
                /// Id uživatele aplikace SelroTec, v jehož kontextu probíhá operace.
                /// </summary>
                public int UserId { get; set; }
                /// <summary>
                /// Becomes the file name of the request and response XML in ProcessOneRecord, which
                /// rejects a value that resolves outside its folders.
                /// </summary>
                public string Guid { get; set; }
                /// <summary>
                /// Id modulu, v rámci kterého probíhá původní operace
                /// </summary>
                public int ModuleId { get; set; }
                /// <summary>
                /// Id typu původní funkcjy
                /// </summary>
                public int PohodaJobTypeId { get; set; }
                /// <summary>
                /// Id aktuálního stavu operace
                /// </summary>
                public int PohodaJobStatusId { get; set; }
                /// <summary>
                /// Soubor obsahující request pro Pohodu
                /// </summary>
                public string XmlRequest { get; set; }
                /// <summary>
                /// Soubor obsahující response z Pohody
                /// </summary>
                public string XmlResponse { get; set; }
                /// <summary>
                /// Textový součet výsledku operace
                /// </summary>
                public string ResultMessage { get; set; }
                /// <summary>
                /// Seo URL pro zobrazení detailu exportované/importované entity
                /// </summary>
                public string DetailSeoUrl { get; set; }
                /// <summary>
                /// Název pohoda databáze
                /// </summary>
                public string PohodaDatabase { get; set; }
                /// <summary>
                /// Jestli se má v Pohodě provádět duplicity check
                /// </summary>
                public bool CheckDuplicity { get; set; }
                public int ErrorsCount { get; set; }
                public int WarningsCount { get; set; }
                public DateTime CreatedUtc { get; set; }
                public DateTime UpdatedUtc { get; set; }
                public DateTime? CompletedUtc { get; set; }
            }
            public PohodaJob Data { get; set; }
        }
      
     

        /// <summary>
        /// Exchanges a prelogin token for a JWT and passes it to callback; on transport,
        /// empty-body, Success=false or parse errors it shows a message and returns without calling
        /// callback.
        /// </summary>
        public void GetJwtFromPreloginToken(string baseUrl, string preloginToken, Action<string> callback)
        {
      
            using (WebClient wc = new WebClient())
            {
                NameValueCollection parameters = new NameValueCollection();
                parameters["preloginToken"] = preloginToken;

                // Starting empty keeps the array definitely assigned; a throwing upload returns
                // before it is read.
                byte[] responsebytes = new byte[0];
                try {
                    // The endpoint path is appended to baseUrl as is, so baseUrl is expected
                    // without a trailing slash.
                    responsebytes = wc.UploadValues(baseUrl + "/api/PohodaConnectorApi/Autentificate", "POST", parameters);
                }catch(Exception ex) {
                    GlobalApp.ShowErrorMessage(ex.Message);
                    return;
                }

                if(responsebytes==null || responsebytes.Length == 0 ) {
                    GlobalApp.ShowErrorMessage("Server nevrátil odpověď.");
                    return;
                }

                try
                {
                    // A successful response with null Data throws a NullReferenceException on the
                    // callback line, and any exception thrown inside callback itself also lands in
                    // the catch below and is shown as a message.
                    var data = JsonConvert.DeserializeObject<AuthentificateResponse>(Encoding.UTF8.GetString(responsebytes));
                    if (!data.Success)
                    {
                        GlobalApp.ShowErrorMessage(data.Message);
                    }
                    else
                    {
                        callback(data.Data.Token);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    GlobalApp.ShowErrorMessage(ex.Message);
                    return;
                }
            }
        }


        /// <summary>
        /// Fetches the next job for a JWT and hands callback a new PohodaJobRecord that is not yet
        /// saved; failures are shown as messages and callback is skipped.
        /// </summary>
        public void GetPohodaJob(string baseUrl, string jwtToken, Action<PohodaJobRecord> callback)
        {
            using (WebClient wc = new WebClient())
            {
                NameValueCollection parameters = new NameValueCollection();
                // This endpoint takes the JWT under the form field "Token", not "preloginToken".
                parameters["Token"] = jwtToken;

                byte[] responsebytes = new byte[0];
                try
                {
                    responsebytes = wc.UploadValues(baseUrl + "/api/PohodaConnectorApi/GetPohodaJob", "POST", parameters);
                }
                catch (Exception ex)
                {
                    GlobalApp.ShowErrorMessage(ex.Message);
                    return;
                }

                if (responsebytes == null || responsebytes.Length == 0)
                {
                    GlobalApp.ShowErrorMessage("Server nevrátil odpověď.");
                    return;
                }

                try
                {
                    var data = JsonConvert.DeserializeObject<GetPohodaJobResponse>(System.Text.Encoding.UTF8.GetString(responsebytes));
                    if (!data.Success)
                    {
                        GlobalApp.ShowErrorMessage(data.Message);
                    }
                    else
                    {
                        // Id 0 lets the database assign the key on insert; Processed null marks
                        // the job as pending for ProcessOneRecord; empty XmlResponse and
                        // ResultMessage satisfy the NOT NULL columns; Jwt is kept so the result
                        // can later be posted with the same token; OriginalId holds the server job
                        // id.
                        PohodaJobRecord record = new PohodaJobRecord {
                            PohodaJobTypeId = data.Data.PohodaJobTypeId,
                            CheckDuplicity = data.Data.CheckDuplicity,
                            ErrorsCount = 0,
                            Guid = data.Data.Guid,
                            HasError = false,
                            Id = 0,
                            XmlResponse = "",
                            ResultMessage = "",
                            Inserted = DateTime.Now,
                            PohodaDb = data.Data.PohodaDatabase,
                            Processed = null,
                            WarningsCount = 0,
                            XmlRequest = data.Data.XmlRequest,
                            Jwt = jwtToken,
                            DetailSeoUrl = data.Data.DetailSeoUrl,
                            ModuleName = data.Data.ModuleName,
                            OriginalId = data.Data.Id,
                            TypeName = data.Data.PohodaJobTypeName
                    };

                        callback(record);

                    }
                    return;
                }
                catch (Exception ex)
                {
                    GlobalApp.ShowErrorMessage(ex.Message);
                    return;
                }
            }

        

        }

        /// <summary>
        /// Reads BaseUrl from settings itself instead of taking it as an argument. Returns false
        /// when the URL is blank, the upload throws, the body is empty, parsing fails or Success is
        /// false; true only when the server reports Success.
        /// </summary>
        public bool SavePohodaJobResult(PohodaJobRecord record)
        {
            SettingService srv = new SettingService();
            string url = srv.GetSettingValueByKey(SettingService.SettingKeyBaseUrl);
            if( string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            using (WebClient wc = new WebClient())
            {
                NameValueCollection parameters = new NameValueCollection();

                // Success is sent as the text "True" or "False", the inverse of HasError.
                parameters["Token"] = record.Jwt;
                parameters["Success"] = (record.HasError ? "False" : "True");
                parameters["ResultMessage"] = record.ResultMessage;
                parameters["XmlResponse"] = record.XmlResponse;


                byte[] responsebytes = new byte[0];
                try
                {
                    responsebytes = wc.UploadValues(url + "/api/PohodaConnectorApi/SetPohodaJobResult", "POST", parameters);
                }
                catch (Exception ex)
                {
                    GlobalApp.ShowErrorMessage(ex.Message);
                    return false;
                }

                if (responsebytes == null || responsebytes.Length == 0)
                {
                    GlobalApp.ShowErrorMessage("Server nevrátil odpověď.");
                    return false;
                }

                try
                {
                    // The reply is parsed as GetPohodaJobResponse, but only Success and Message
                    // are read.
                    var data = JsonConvert.DeserializeObject<GetPohodaJobResponse>(System.Text.Encoding.UTF8.GetString(responsebytes));
                    if (!data.Success)
                    {
                        GlobalApp.ShowErrorMessage(data.Message);
                        return false;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    GlobalApp.ShowErrorMessage(ex.Message);
                    return false;
                }
            }



        }

    }
}
