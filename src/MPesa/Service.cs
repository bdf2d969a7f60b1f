/*
 * Sends the wallet service's redeem, status and cancel calls and loads the credentials they need.
 * FetchParamValues reads three values through the static data layer in MpesaIntegration, so
 * PerformTransaction must create pd first. Each Post* method builds its URL from a config file
 * next to the assembly, appends those credentials as query parameters and sends the RequestAPI as
 * a JSON body. Post returns the parsed JSON reply, or a JSON error string with code "400" on any
 * exception, and callers re-parse either one into Response.
 */
using System;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Configuration;
using System.Reflection;

namespace MPesa
{
    class Service
    {
        #region web request
        /// <summary>
        /// First payment step, called from Tender's Pay action; a "200" reply there starts status
        /// polling.
        /// </summary>
        public object PostRedeemAmt(RequestParam requestParam, RequestAPI request, string mobileNumber = "")
        {
            var url = GetURL("redeemAmt");
            
            var data = JsonConvert.SerializeObject(request);
            // The configured URL must end so that appending "serviceUserId=..." forms a valid
            // query, for example with '?'. skewCode is fixed at 730, the same code the settings
            // queries filter on.
            return Post(url + "serviceUserId=" + requestParam.serviceUserId + "&passCode=" + requestParam.passCode + "&rootOrderNo=" + requestParam.rootOrderNo + "&skewCode=730", data);
        }
        /// <summary>
        /// Polled by Tender's background worker, with the same URL shape and body as PostRedeemAmt.
        /// </summary>
        public object PostCheckStatus(RequestParam requestParam, RequestAPI request, string mobileNumber = "")
        {
            var url = GetURL("checkStatus");
           
            var data = JsonConvert.SerializeObject(request);
            return Post(url + "serviceUserId=" + requestParam.serviceUserId + "&passCode=" + requestParam.passCode + "&rootOrderNo=" + requestParam.rootOrderNo + "&skewCode=730", data);
        }

        /// <summary>
        /// Called when the cashier cancels a payment in progress; Tender stops polling only on a
        /// "200" reply.
        /// </summary>
        public object PostCancelAmt(RequestParam requestParam, RequestAPI request, string mobileNumber = "")
        {
            var url = GetURL("cancelTransaction");
           
            var data = JsonConvert.SerializeObject(request);
            return Post(url + "serviceUserId=" + requestParam.serviceUserId + "&passCode=" + requestParam.passCode + "&rootOrderNo=" + requestParam.rootOrderNo + "&skewCode=730", data);
        }

        #endregion


        #region Get Param from DB
        /// <summary>
        /// Any failure is swallowed and leaves the later fields null. For example, if the second
        /// query throws, serviceUserId is set but passCode and rootOrderNo stay null, and
        /// concatenation then appends them to URLs as empty text.
        /// </summary>
        public RequestParam FetchParamValues(bool isClientOffline)
        {
            RequestParam requestParam = new RequestParam();
            try
            {

                
                // Both credential queries take TOP 1 rows filtered on product code 730, so with
                // several matching rows the row chosen depends on the database's ordering.
                requestParam.serviceUserId = MpesaIntegration.pd.getValueFromTbl("select TOP 1 addon_service_user_id from addon_saas_config where addon_prod_code = 730",MpesaIntegration.pd.baseDbName,isClientOffline);
                requestParam.passCode = MpesaIntegration.pd.getValueFromTbl("select TOP 1 addon_passcode from addon_saas_config where addon_prod_code = 730", MpesaIntegration.pd.baseDbName, isClientOffline);
                // Hyphens are stripped, so "AB-12-3" becomes "AB123"; a null result throws on
                // ToString and lands in the catch.
                requestParam.rootOrderNo = MpesaIntegration.pd.getValueFromTbl("select MSM_RAD_LIC_NO from med_shop_mast where msm_default = 1", MpesaIntegration.pd.baseDbName, isClientOffline).ToString().Replace("-", "");

            }
            catch
            {
                
            }
            return requestParam;
        }
        #endregion


        /// <summary>
        /// Joins the alertURL base from MpesaIntegration.config, located beside the executing
        /// assembly, with the value stored under the given endpoint key. A missing file or key
        /// throws inside the try and yields "".
        /// </summary>
        private string GetURL(string request)
        {
            try
            {
                var configfileMap = new ConfigurationFileMap(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\MpesaIntegration.config");
                // The file is opened as a mapped configuration, so its settings do not come from
                // the host application's own config.
                var config = ConfigurationManager.OpenMappedMachineConfiguration(configfileMap);
                string BaseAddress = config.AppSettings.Settings["alertURL"].Value;

                string url = config.AppSettings.Settings[request].Value;

                // Plain concatenation, so the base must supply any separator: base "X/" and value
                // "pay?" give "X/pay?".
                return BaseAddress + url;
            }
            catch
            {

            }
            // An empty result makes the final URI just a query fragment, which WebRequest.Create
            // rejects inside Post's try, producing the error JSON.
            return "";
        }

        #region common
        /// <summary>
        /// Posts data as UTF-8 and parses the reply body. Any exception becomes ErrorResJSON's
        /// string, including the WebException that GetResponse throws for non-success HTTP
        /// statuses.
        /// </summary>
        private object Post(string uri, string data, string contentType = "application/json", string method = "POST")
        {
            object result = "";
            try
            {

          

                byte[] dataBytes = UTF8Encoding.UTF8.GetBytes(data);

                HttpWebRequest httpWReq =
                (HttpWebRequest)WebRequest.Create(uri);
                httpWReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
                // ContentLength uses the byte count, not the character count, so multi-byte UTF-8
                // text is sized correctly.
                httpWReq.ContentLength = dataBytes.Length;
                httpWReq.ContentType = contentType;
                httpWReq.Method = method;

                // The request stream must be written and closed before GetResponse sends the
                // request.
                using (Stream stream = httpWReq.GetRequestStream())
                {
                    stream.Write(dataBytes, 0, dataBytes.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)httpWReq.GetResponse())
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                           // DeserializeObject<object> yields a Json.NET token for a JSON body;
                           // callers call ToString on it and parse it again into Response.
                           result = JsonConvert.DeserializeObject<object>(reader.ReadToEnd());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error JSON's "status" is a plain string, so Json.NET fails converting it to
                // Status when callers deserialize into Response, and Tender's catch blocks turn
                // that into a failure.
                return ErrorResJSON(ex.Message);
            }

            return result;

        }

        /// <summary>
        /// Produces indented JSON with code "400", status "failure" and the given message.
        /// </summary>
        public string ErrorResJSON(string message = "")
        {
            return new JObject { { "code", "400" }, { "status", "failure" }, { "message", message } }.ToString();
        }

        /// <summary>
        /// Writes to the "Mpesa" log through the data layer; any logging error is swallowed so
        /// logging cannot interrupt a payment step.
        /// </summary>
        public static void log(String msg)
        {
            try
            {
                new payConnectDatalayer.clsLogs("Mpesa").info(msg);
            }
            catch
            {
            }
            finally
            {
            }
        }
    }

        #endregion
}
