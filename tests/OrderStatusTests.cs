/*
 * Tests of the two jobs and the helpers they rest on. Both stand-ins run in this process on free
 * loopback ports; each job runs in its own AppDomain, whose configuration file holds the app
 * settings, since they can't be changed once read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OrderStatusLib;
using Stubs;
using Xunit;

public class OrderStatusTests
{
    private static readonly string folder = Path.Combine(Path.GetTempPath(), "OrderStatusTests-" + Guid.NewGuid().ToString("N"));
    private static readonly string sqlData = Path.Combine(folder, "sql.json");
    private static readonly string middlewareData = Path.Combine(folder, "middleware.json");
    private static readonly string logFolder = Path.Combine(folder, "NSEOrderStatus.Log");
    private static readonly int sqlPort = FreePort();
    private static readonly int middlewarePort = FreePort();

    /// <summary>
    /// Runs once before the first test; the threads are background threads, so the endless Run
    /// loops do not keep the test process alive.
    /// </summary>
    static OrderStatusTests()
    {
        Directory.CreateDirectory(folder);
        new Thread(new SqlServer(sqlPort, sqlData).Run) { IsBackground = true }.Start();
        new Thread(new MiddlewareServer(middlewarePort, middlewareData).Run) { IsBackground = true }.Start();
    }

    public OrderStatusTests()
    {
        // Deleting the log folder first lets ReadLog and the file checks see only what the current
        // test wrote.
        if (Directory.Exists(logFolder)) Directory.Delete(logFolder, true);
        File.WriteAllText(sqlData, JsonConvert.SerializeObject(new
        {
            mstparameters = new[] { new { paracode = "MWI_MiddleWareAPI_BaseURL_0002", ParaValue = BaseURL() } },
            NSERequestDetails = new[] { new { platformid = 6, registered_userid = "U1", registered_password = "Secret#1", registered_code = "B1" } },
            MFOrder = new[] { new { ref_no = "1", trxn_status = "PENDING" }, new { ref_no = "2", trxn_status = "PENDING" } },
            SIPInstallmentDue_NSE = new object[0]
        }));
        // Order 1 is dated two days ago and order 2 twenty; installment C1 falls due in three days
        // and C2 in thirty, so with NoOfdays -10 and SIPDueReportNoOfdays 10 the tests expect only
        // order 1 and C1 to be taken.
        File.WriteAllText(middlewareData, JsonConvert.SerializeObject(new
        {
            broker = new { appln_id = "U1", password = "Secret#1", broker_code = "B1" },
            orders = new[] { Order("1", -2), Order("2", -20) },
            installments = new[] { Installment("C1", 3), Installment("C2", 30) }
        }));
    }

    [Fact]
    public void NSEOrderSatusStoresStatusesInTheWindowAndThrowsWhenRefused()
    {
        RunJob("1", () => new OrderStatus().NSEOrderSatus());
        // Missing columns read as null and string.Join turns them into empty strings, so order 2,
        // left untouched, gives "2 PENDING" followed by two spaces.
        Assert.Equal(new[] { "1 AUTHORIZED remark 1 time 1", "2 PENDING  " }, Table("MFOrder").Select(row => string.Join(" ", row["ref_no"], row["trxn_status"], row["order_remark"], row["AUTHORIZED_DATE_TIME"])));

        // Changing the stored password makes the credentials sent to the middleware differ from
        // its broker record, so it answers 401; Assert.Throws matches the exact type, so the job
        // must throw a plain Exception.
        File.WriteAllText(sqlData, File.ReadAllText(sqlData).Replace("Secret#1", "wrong"));
        Assert.Throws<Exception>(() => RunJob("1", () => new OrderStatus().NSEOrderSatus()));
        Assert.Contains("Error: Execution failed NSEOrderStatusAPI.", ReadLog());
    }

    [Fact]
    public void NSESIPINSTDueReportStoresOnlyInstallmentsDueInTheWindow()
    {
        RunJob("1", () => new OrderStatus().NSESIPINSTDueReport());
        Assert.Equal(new[] { "C1 client C1 SIP-C1 500 " + Day(3) }, Table("SIPInstallmentDue_NSE").Select(row => string.Join(" ", row.Values())));
    }

    [Fact]
    public void GetValueFromMstParametersReturnsTheValueOrEmpty()
    {
        // The code runs in another AppDomain, so the value comes back through that domain's
        // "result" data, which RunJob reads before unloading it.
        Assert.Equal(BaseURL(), RunJob("1", () => AppDomain.CurrentDomain.SetData("result", new Helper().GetValueFromMstParameters("MWI_MiddleWareAPI_BaseURL_0002"))));
        Assert.Equal("", RunJob("1", () => AppDomain.CurrentDomain.SetData("result", new Helper().GetValueFromMstParameters("UNKNOWN"))));
    }

    [Fact]
    public void WriteLogWritesTheDaysFileOnlyWhenDebugLogIsOne()
    {
        RunJob("0", () => Helper.WriteLog("off", new Exception("off")));
        Assert.Empty(Directory.GetFiles(logFolder));

        RunJob("1", () =>
        {
            try { throw new InvalidOperationException("outer", new Exception("inner cause")); }
            catch (Exception ex) { Helper.WriteLog("on", ex); }
        });
        // With DebugLog 1 exactly one file appears, named after the current day as dd-MMM-yyyy
        // followed by a fixed suffix.
        Assert.Equal(DateTime.Now.ToString("dd-MMM-yyyy") + "AssemblyID-48.Log", Path.GetFileName(Directory.GetFiles(logFolder).Single()));
        string log = ReadLog();
        Assert.Contains(" ## Source : Tests", log);
        Assert.Contains(" ## StackTrace : ", log);
        Assert.Contains(" ## InnerException : inner cause", log);
        Assert.EndsWith(" : on" + Environment.NewLine, log);
    }

    [Fact]
    public void ConvertersFollowTheirComments()
    {
        Assert.True(Helper.ConvToBool("Yes"));
        Assert.True(Helper.ConvToBool("on"));
        Assert.True(Helper.ConvToBool("2"));
        Assert.False(Helper.ConvToBool("0"));
        Assert.False(Helper.ConvToBool("no"));
        // A decimal string gives 0 rather than a rounded or truncated value.
        Assert.Equal(0, Helper.ConvToInt("12.5"));
        Assert.Equal(0, Helper.ConvToInt(DBNull.Value));
        Assert.Equal(12, Helper.ConvToInt("12"));
        Assert.False(Helper.IsNumeric(null));
        Assert.Equal("", Helper.ConvToString(DBNull.Value));
    }

    [Fact]
    public void PostJsonRequestMasksThePasswordAndRethrowsHttpErrors()
    {
        // The wrong password makes the middleware answer 401, and the test expects that
        // WebException's message rethrown on a plain Exception.
        Exception error = Assert.Throws<Exception>(() => RunJob("1", () => new RestHelper().PostJsonRequestUsingSystemNet<object>((string)AppDomain.CurrentDomain.GetData("baseURL"), "api/Order/NSEOrderStatus", new { appln_id = "U1", password = "Secret#2" })));
        Assert.Equal("The remote server returned an error: (401) Unauthorized.", error.Message);
        string log = ReadLog();
        // The request body is logged as JSON with the password value replaced by four asterisks.
        Assert.Contains("{\"appln_id\":\"U1\",\"password\":\"****\"}", log);
        Assert.DoesNotContain("Secret#2", log);
    }

    /// <summary>
    /// Writes the settings to a config file and runs the job in a new AppDomain that reads them, so
    /// DebugLog can differ between calls; the domain is unloaded even when the job throws, and the
    /// exception reaches the caller.
    /// </summary>
    private static object RunJob(string debugLog, CrossAppDomainDelegate job)
    {
        string config = Path.Combine(folder, "job.config");
        File.WriteAllText(config, "<configuration><appSettings>" + Setting("DbConnectionStringMain", "Data Source=127.0.0.1," + sqlPort + ";User ID=sa;Password=test")
            + Setting("NoOfdays", "-10") + Setting("SIPDueReportNoOfdays", "10") + Setting("DebugLog", debugLog) + Setting("LogFileLocation", folder) + "</appSettings></configuration>");
        AppDomain domain = AppDomain.CreateDomain("job", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
            // The job domain has its own copy of this class's statics, so reading middlewarePort
            // there would run the static constructor again, picking new ports and starting more
            // servers; the URL is passed as domain data instead.
            domain.SetData("baseURL", BaseURL());
            domain.DoCallBack(job);
            return domain.GetData("result");
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    private static string Setting(string key, string value)
    {
        return "<add key=\"" + key + "\" value=\"" + value + "\" />";
    }

    private static int FreePort()
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string BaseURL()
    {
        return "http://127.0.0.1:" + middlewarePort + "/";
    }

    private static string Day(int offset)
    {
        return DateTime.Now.AddDays(offset).ToString("dd-MM-yyyy");
    }

    private static object Order(string refNo, int day)
    {
        return new { ref_no = refNo, order_date = Day(day), trxn_status = "AUTHORIZED", order_remark = "remark " + refNo, AUTHORIZED_DATE_TIME = "time " + refNo };
    }

    private static object Installment(string ucc, int day)
    {
        return new { UCC = ucc, client_name = "client " + ucc, sip_reg_number = "SIP-" + ucc, installment_amt = "500", due_date = Day(day) };
    }

    private static JToken[] Table(string name)
    {
        return JObject.Parse(File.ReadAllText(sqlData))[name].ToArray();
    }

    /// <summary>
    /// Joins every log file in the folder, which the constructor empties before each test.
    /// </summary>
    private static string ReadLog()
    {
        return string.Concat(Directory.GetFiles(logFolder).Select(File.ReadAllText));
    }
}
