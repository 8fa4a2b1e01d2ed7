/*
 * Runs two batch jobs that each pull data from a middleware service and hand it to SQL Server as
 * one XML document. NSEOrderSatus first loads exchange credentials through a stored procedure,
 * posts them with a date window to the order status endpoint, copies each returned status into
 * NSEActualRequest objects and passes their XML to usp_UpdateMFOrderStatus. NSESIPINSTDueReport
 * posts only a date window to the SIP installment endpoint and passes selected fields of each due
 * installment to usp_SIPInstallmentDue_NSE. Both read the middleware base URL from mstparameters
 * through Helper, log each stage, and log then rethrow any failure.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Configuration;
using System.Data.SqlClient;
using System.Text;
using System.Xml.Serialization;
using Miles.Moneyware.Middleware;
namespace OrderStatusLib
{
    public class OrderStatus
    {
        /// <summary>
        /// Description: NSEOrderSatus
        /// </summary>
        /// 
        public void NSEOrderSatus()
        {
            IList<NSEReturn_msg> NSEReturnMessages = null;
            string XmlReq = string.Empty;
            NSEOrderStatusRequestDetails objOrderStatusRequest = new NSEOrderStatusRequestDetails();
            IList<NSEActualRequest> _orderStatusreq = new List<NSEActualRequest>();

            // An instance is needed because GetConnectionString and GetValueFromMstParameters are
            // instance methods.
            Helper helper = new Helper();
            string connString = helper.GetConnectionString();

            // A missing NoOfdays setting converts to 0; a non-numeric one throws here, outside the
            // try, so the error handler below does not log it.
            double days = Convert.ToDouble(ConfigurationManager.AppSettings["NoOfdays"]);
            Helper.WriteLog("Before Middleware called NSE API");
            try
            {
                #region Get NSE Request Details
                // With a blank connection string the credential query is skipped and the request
                // is sent without credentials.
                if (!string.IsNullOrWhiteSpace(connString))
                {
                    using (SqlConnection connection = new SqlConnection(connString))
                    {
                        SqlCommand cmd = new SqlCommand();
                        DataSet ds = new DataSet();
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.CommandText = @"[dbo].[usp_GetNSERequestDetails]";
                        cmd.Parameters.Add("@platformid", SqlDbType.Int).Value = 6;
                        cmd.Connection = connection;
                        connection.Open();

                        SqlDataAdapter sda = new SqlDataAdapter(cmd);
                        sda.Fill(ds);

                        // Only the first row of the first result table is read; an empty result
                        // throws here and is logged and rethrown by the catch.
                        DataRow dr = ds.Tables[0].Rows[0];
                        objOrderStatusRequest.appln_id = Convert.ToString(dr["registered_userid"]);
                        objOrderStatusRequest.password = Convert.ToString(dr["registered_password"]);
                        objOrderStatusRequest.broker_code = Convert.ToString(dr["registered_code"]);
                        // Dates are sent as dd-MM-yyyy text: to_date is today and from_date is
                        // today shifted by NoOfdays, so a setting of -3 puts from_date three days
                        // before today.
                        objOrderStatusRequest.to_date = DateTime.Now.ToString("dd-MM-yyyy");
                        objOrderStatusRequest.from_date = DateTime.Now.AddDays(days).ToString("dd-MM-yyyy");
                    }
                }
                #endregion
                objOrderStatusRequest.Channel = ChannelType.WEB;
                RestHelper restHelper = new RestHelper();
                // The action path is appended straight onto the base URL read from mstparameters,
                // so that stored value needs a trailing slash.
                NSEOrderStatusResponseDetails response = restHelper.PostJsonRequestUsingSystemNet<NSEOrderStatusResponseDetails>(helper.GetValueFromMstParameters("MWI_MiddleWareAPI_BaseURL_0002"), "api/Order/NSEOrderStatus", objOrderStatusRequest);
                Helper.WriteLog("After Middleware called NSE API END");
                // A null result, as from an empty reply body, or a missing message list skips the
                // database update; only the log lines above are written.
                if (response != null && response.Return_Messages != null)
                {
                    Helper.WriteLog("Order Status Response : " + JsonConvert.SerializeObject(response));
                    NSEReturnMessages = response.Return_Messages;

                    foreach (NSEReturn_msg parameter in NSEReturnMessages)
                    {
                        // REJECTION_DATE is not set here, and XmlSerializer omits null string
                        // properties, so that element does not appear in the XML.
                        NSEActualRequest reportOutput = new NSEActualRequest();
                        reportOutput.ref_no = parameter.ref_no;
                        reportOutput.trxn_status = parameter.trxn_status;
                        reportOutput.order_remark = parameter.order_remark;
                        reportOutput.AUTHORIZED_DATE_TIME = parameter.AUTHORIZED_DATE_TIME;
                        _orderStatusreq.Add(reportOutput);
                    }
                    //--------------------XML serialization--------------------

                    XmlReq = XMLSerializeModel(_orderStatusreq);

                    Helper.WriteLog("NSE XML Request : ");
                    Helper.WriteLog(XmlReq);

                    // An empty message list still reaches the procedure, as an
                    // ArrayOfNSEActualRequest root with no children.
                    using (SqlConnection connect = new SqlConnection(connString))
                    {
                        SqlCommand cmds = new SqlCommand();
                        cmds.CommandType = CommandType.StoredProcedure;
                        cmds.CommandText = @"[dbo].[usp_UpdateMFOrderStatus]";
                        //Pass xml
                        cmds.Parameters.Add("@XMLdoc", SqlDbType.Xml).Value = XmlReq;
                        cmds.Connection = connect;
                        //open connection
                        connect.Open();

                        // execute the command
                        cmds.ExecuteNonQuery();
                    }
                }

            }
            catch (Exception ex)
            {
                StringBuilder strError = new StringBuilder();
                strError.AppendLine("Error: Execution failed NSEOrderStatusAPI.");
                strError.AppendLine("----------------------------------------------------------------------------------");
                strError.AppendLine("Exception Message: " + ex.Message);
                Helper.WriteLog(strError.ToString(), ex);
                // throw; rethrows the same exception with its stack trace, after the details have
                // been written to the log.
                throw;
            }
        }


        /// <summary>
        /// Description: NSESIPINSTDueReport
        /// </summary>
        /// 
        public void NSESIPINSTDueReport()
        {
            IList<NSEReturn_message> NSEReturnMessages = null;
            string XmlReq = string.Empty;
            NSESIPINSTDUEREPORTRequest objSIPINSTDueReportRequest = new NSESIPINSTDUEREPORTRequest();
            IList<NSEReturn_message> _SIPINSTDueReportreq = new List<NSEReturn_message>();

            Helper helper = new Helper();
            string connString = helper.GetConnectionString();

            // Sets the window length: with 30, from_date is today and to_date is 30 days later,
            // both as dd-MM-yyyy; a missing setting makes both dates today.
            double days = Convert.ToDouble(ConfigurationManager.AppSettings["SIPDueReportNoOfdays"]);
            Helper.WriteLog("Before Middleware called NSESIPINSTDueReport API");
            try
            {
                objSIPINSTDueReportRequest.from_date = DateTime.Now.ToString("dd-MM-yyyy"); //Convert today date in required format
                objSIPINSTDueReportRequest.to_date = DateTime.Now.AddDays(days).ToString("dd-MM-yyyy");
                objSIPINSTDueReportRequest.Channel = ChannelType.WEB; //This is constant
                RestHelper restHelper = new RestHelper();
                // No credentials are loaded for this call; the request carries only the dates and
                // the channel set above.
                NSESIPINSTDUEREPORTResponse response = restHelper.PostJsonRequestUsingSystemNet<NSESIPINSTDUEREPORTResponse>(helper.GetValueFromMstParameters("MWI_MiddleWareAPI_BaseURL_0002"), "api/NSEMutualFundOrder/NSESIPINSTDUEREPORT", objSIPINSTDueReportRequest);
                Helper.WriteLog("After Middleware called NSESIPINSTDueReport API END");
                NSEReturnMessages = response?.Return_Messages;
                
                if (response != null && response.response_status == "S" && response.return_code == "0" && NSEReturnMessages != null)
                {
                    foreach (NSEReturn_message parameter in NSEReturnMessages)
                    {
                        // Each entry is copied into a fresh object holding only these five values,
                        // so nothing else from the reply reaches the stored XML.
                        NSEReturn_message SIPINSTDueReportreqOutput = new NSEReturn_message();
                        SIPINSTDueReportreqOutput.UCC = parameter.UCC;
                        SIPINSTDueReportreqOutput.client_name = parameter.client_name;
                        SIPINSTDueReportreqOutput.sip_reg_number = parameter.sip_reg_number;
                        SIPINSTDueReportreqOutput.installment_amt = parameter.installment_amt;
                        SIPINSTDueReportreqOutput.due_date = parameter.due_date;
                        _SIPINSTDueReportreq.Add(SIPINSTDueReportreqOutput);
                    }
                    //--------------------XML serialization--------------------

                    XmlReq = XMLSerializeModel(_SIPINSTDueReportreq);

                    Helper.WriteLog("NSESIPINSTDueReport XML Request : ");
                    Helper.WriteLog(XmlReq);

                    // The procedure receives an ArrayOfNSEReturn_message document with one
                    // NSEReturn_message element per copied entry.
                    using (SqlConnection connect = new SqlConnection(connString))
                    {
                        SqlCommand cmds = new SqlCommand();
                        cmds.CommandType = CommandType.StoredProcedure;
                        cmds.CommandText = @"[dbo].[usp_SIPInstallmentDue_NSE]";
                        //Pass xml
                        cmds.Parameters.Add("@XMLdoc", SqlDbType.Xml).Value = XmlReq;
                        cmds.Connection = connect;
                        //open connection
                        connect.Open();

                        // execute the command
                        cmds.ExecuteNonQuery();
                    }
                }
                else {
                    Helper.WriteLog("NSESIPINSTDueReport -- [No Record Found]");
                }

            }
            catch (Exception ex)
            {
                StringBuilder strError = new StringBuilder();
                strError.AppendLine("Error: Execution failed NSESIPINSTDueReport.");
                strError.AppendLine("----------------------------------------------------------------------------------");
                strError.AppendLine("Exception Message: " + ex.Message);
                Helper.WriteLog(strError.ToString(), ex);
                throw;
            }
        }

        /// <summary>
        /// Writes through an XPathNavigator into an in-memory XmlDocument and returns its OuterXml.
        /// The root name comes from the runtime list type, so a List&lt;NSEActualRequest&gt;
        /// becomes an ArrayOfNSEActualRequest element holding one NSEActualRequest element per
        /// item.
        /// </summary>
        private string XMLSerializeModel(IList<NSEActualRequest> entity)
        {
            XmlDocument xmlDocument = new XmlDocument();
            XPathNavigator navigator = xmlDocument.CreateNavigator();
            string sResult = string.Empty;
            // The catch only rethrows, so a serialization error reaches the caller's handler,
            // which logs it.
            try
            {
                XmlSerializer serializer = new XmlSerializer(entity.GetType());
                using (XmlWriter writer = navigator.AppendChild())
                {
                    serializer.Serialize(writer, entity);
                }
                sResult = xmlDocument.OuterXml;
            }
            catch (Exception)
            {
                throw;
            }
            return sResult;
        }

        /// <summary>
        /// Same steps as the overload above, applied to SIP installment entries.
        /// </summary>
        private string XMLSerializeModel(IList<NSEReturn_message> entity)
        {
            XmlDocument xmlDocument = new XmlDocument();
            XPathNavigator navigator = xmlDocument.CreateNavigator();
            string sResult = string.Empty;
            try
            {
                XmlSerializer serializer = new XmlSerializer(entity.GetType());
                using (XmlWriter writer = navigator.AppendChild())
                {
                    serializer.Serialize(writer, entity);
                }
                sResult = xmlDocument.OuterXml;
            }
            catch (Exception)
            {
                throw;
            }
            return sResult;
        }

    }
}
