/*
 * Stand-in for the middleware web API (outside code that can't be had here): an HTTP server on
 * 127.0.0.1 serving the two POST actions that OrderStatus calls from a JSON data file holding the
 * broker record, the orders (order_date and status fields) and the SIP installments. Dates are
 * dd-MM-yyyy, as in the requests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Miles.Moneyware.Middleware;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    /// <summary>
    /// Handles one request at a time on the thread that calls Run, rereading the data file for
    /// every request, so edits to the file take effect on the next call. Order and installment
    /// dates are kept when they fall between from_date and to_date, both ends included.
    /// </summary>
    public class MiddlewareServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFile;

        public MiddlewareServer(int port, string dataFile)
        {
            this.dataFile = dataFile;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
        }

        public void Run()
        {
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                JObject data = JObject.Parse(File.ReadAllText(dataFile));
                int status = 200;
                object reply;
                switch (context.Request.Url.AbsolutePath)
                {
                    case "/api/Order/NSEOrderStatus":
                        NSEOrderStatusRequestDetails request = JsonConvert.DeserializeObject<NSEOrderStatusRequestDetails>(body);
                        JToken broker = data["broker"];
                        if (request.appln_id != (string)broker["appln_id"] || request.password != (string)broker["password"] || request.broker_code != (string)broker["broker_code"])
                        {
                            status = 401;
                            reply = new { Message = "Invalid appln_id, password or broker_code." };
                        }
                        else
                            reply = new NSEOrderStatusResponseDetails { Return_Messages = data["orders"].Where(order => InWindow(order["order_date"], request.from_date, request.to_date)).Select(order => order.ToObject<NSEReturn_msg>()).ToList() };
                        break;
                    case "/api/NSEMutualFundOrder/NSESIPINSTDUEREPORT":
                        NSESIPINSTDUEREPORTRequest dueRequest = JsonConvert.DeserializeObject<NSESIPINSTDUEREPORTRequest>(body);
                        reply = new NSESIPINSTDUEREPORTResponse { Return_Messages = data["installments"].Where(installment => InWindow(installment["due_date"], dueRequest.from_date, dueRequest.to_date)).Select(installment => installment.ToObject<NSEReturn_message>()).ToList(), response_status = "S", return_code = "0" };
                        break;
                    default:
                        status = 404;
                        reply = new { Message = "No action " + context.Request.Url.AbsolutePath };
                        break;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static bool InWindow(JToken date, string from, string to)
        {
            Func<string, DateTime> parse = text => DateTime.ParseExact(text, "dd-MM-yyyy", CultureInfo.InvariantCulture);
            return parse(from) <= parse((string)date) && parse((string)date) <= parse(to);
        }
    }
}
