/*
 * Stand-in for the middleware's request and reply contract (outside code): only the members that
 * OrderStatus uses. The library and the middleware stand-in both use these types.
 */
using System.Collections.Generic;

namespace Miles.Moneyware.Middleware
{
    /// <summary>
    /// Plain settable property bags naming only the fields that the two middleware actions exchange
    /// with the library here.
    /// </summary>
    public enum ChannelType
    {
        WEB
    }

    public class NSEOrderStatusRequestDetails
    {
        public string appln_id { get; set; }
        public string password { get; set; }
        public string broker_code { get; set; }
        public string from_date { get; set; }
        public string to_date { get; set; }
        public ChannelType Channel { get; set; }
    }

    public class NSEOrderStatusResponseDetails
    {
        public IList<NSEReturn_msg> Return_Messages { get; set; }
    }

    public class NSEReturn_msg
    {
        public string ref_no { get; set; }
        public string trxn_status { get; set; }
        public string order_remark { get; set; }
        public string AUTHORIZED_DATE_TIME { get; set; }
    }

    public class NSESIPINSTDUEREPORTRequest
    {
        public string from_date { get; set; }
        public string to_date { get; set; }
        public ChannelType Channel { get; set; }
    }

    public class NSESIPINSTDUEREPORTResponse
    {
        public IList<NSEReturn_message> Return_Messages { get; set; }
        public string response_status { get; set; }
        public string return_code { get; set; }
    }

    public class NSEReturn_message
    {
        public string UCC { get; set; }
        public string client_name { get; set; }
        public string sip_reg_number { get; set; }
        public string installment_amt { get; set; }
        public string due_date { get; set; }
    }
}
