/*
 * Holds one order's status fields, which OrderStatus serializes as XML elements named exactly like
 * these properties.
 */
namespace OrderStatusLib
{
    public class NSEActualRequest
    {
        #region Request
        public string ref_no { get; set; }
        public string trxn_status { get; set; }
        public string AUTHORIZED_DATE_TIME { get; set; }
        public string REJECTION_DATE { get; set; }
        public string order_remark { get; set; }
        #endregion Request
    }
}
