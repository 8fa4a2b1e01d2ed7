/*
 * Sends one JSON POST to a middleware endpoint and deserializes the JSON reply into the requested
 * type. The body is logged with password fields masked, the raw reply is logged, and HTTP errors
 * are logged and rethrown as plain exceptions carrying only the error message.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OrderStatusLib
{
    public class RestHelper
    {
        #region Python Microservice Communication

        /// <summary>
        /// Description for Sending JSON Request using System.Net
        /// </summary>
        /// <typeparam name="T">CustomType</typeparam>
        /// <param name="baseURL">Base URL</param> 
        /// <param name="actionPath">Action Path</param> 
        /// <param name="requestData">Request Object</param>
        /// <returns></returns>
        public T PostJsonRequestUsingSystemNet<T>(string baseURL, string actionPath, object requestData = null)
        {

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(baseURL + actionPath);
            request.ContentType = "application/json";
            request.Accept = "text/json";
            request.Method = "POST";
            String strResponse = string.Empty;


            string requestParameters = JsonConvert.SerializeObject(requestData);
            Helper.WriteLog(MaskPassword(requestParameters));
            T datamodel = default(T);

            // The body is sent outside the try, so a failure to connect here reaches the caller as
            // the raw WebException.
            using (Stream stream = request.GetRequestStream())
            {
                using (StreamWriter sw = new StreamWriter(stream))
                {
                    sw.Write(requestParameters);
                }
            }
            try
            {
                using (StreamReader responseReader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    strResponse = responseReader.ReadToEnd();
                    Helper.WriteLog(strResponse);
                    // An empty or "null" body gives default(T), which is null for reference types.
                    datamodel = JsonConvert.DeserializeObject<T>(strResponse);
                }
            }
            catch (WebException wt)
            {
                Helper.WriteLog(wt.Message);
                // Once the error body is read, the inner catch also traps the exception thrown in
                // its own try, so the caller gets a new Exception with only wt.Message; the body
                // survives only in the log. With no response, as on a timeout, the original is
                // rethrown.
                if (wt.Response == null) throw;
                using (StreamReader errorReader = new StreamReader(wt.Response.GetResponseStream()))
                {
                    try
                    {
                        strResponse = errorReader.ReadToEnd();
                        Helper.WriteLog(strResponse);
                        JsonConvert.DeserializeObject<object>(strResponse);
                        throw new Exception(wt.Message);
                    }
                    catch
                    {
                        Helper.WriteLog(wt.Message);
                        throw new Exception(wt.Message);
                    }

                }
            }
            return datamodel;
        }

        /// <summary>
        /// Masks each top-level property whose name contains password in any case, so
        /// {"password":"x"} logs as {"password":"****"}; nested objects are not searched, and text
        /// that is not a JSON object yields an empty string.
        /// </summary>
        private static string MaskPassword(string json)
        {
            try
            {
                JObject jsonObject = JObject.Parse(json);
                foreach (JProperty property in jsonObject.Properties().ToList())
                {
                    if (property.Name.IndexOf("password", StringComparison.OrdinalIgnoreCase) >= 0)
                        property.Value = "****";
                }
                return jsonObject.ToString(Formatting.None);
            }
            catch
            {
                return string.Empty;
            }
        }
        #endregion Python Microservice Communication

    }
}
