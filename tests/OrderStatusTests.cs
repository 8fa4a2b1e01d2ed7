/*
 * Tests of the two jobs and the helpers they rest on. The SQL Server stand-in runs in this process on a free
 * loopback port; each job runs in its own AppDomain, whose configuration file holds the app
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
    private static readonly string logFolder = Path.Combine(folder, "NSEOrderStatus.Log");
    private static readonly int sqlPort = FreePort();
    private static readonly int middlewarePort = FreePort();

    static OrderStatusTests()
    {
        Directory.CreateDirectory(folder);
        new Thread(new SqlServer(sqlPort, sqlData).Run) { IsBackground = true }.Start();
    }

    public OrderStatusTests()
    {
        if (Directory.Exists(logFolder)) Directory.Delete(logFolder, true);
        File.WriteAllText(sqlData, JsonConvert.SerializeObject(new
        {
            mstparameters = new[] { new { paracode = "MWI_MiddleWareAPI_BaseURL_0002", ParaValue = BaseURL() } }
        }));
    }

    [Fact]
    public void GetValueFromMstParametersReturnsTheValueOrEmpty()
    {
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
        Assert.Equal(0, Helper.ConvToInt("12.5"));
        Assert.Equal(0, Helper.ConvToInt(DBNull.Value));
        Assert.Equal(12, Helper.ConvToInt("12"));
        Assert.False(Helper.IsNumeric(null));
        Assert.Equal("", Helper.ConvToString(DBNull.Value));
    }

    private static object RunJob(string debugLog, CrossAppDomainDelegate job)
    {
        string config = Path.Combine(folder, "job.config");
        File.WriteAllText(config, "<configuration><appSettings>" + Setting("DbConnectionStringMain", "Data Source=127.0.0.1," + sqlPort + ";User ID=sa;Password=test")
            + Setting("NoOfdays", "-10") + Setting("SIPDueReportNoOfdays", "10") + Setting("DebugLog", debugLog) + Setting("LogFileLocation", folder) + "</appSettings></configuration>");
        AppDomain domain = AppDomain.CreateDomain("job", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
        try
        {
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

    private static string ReadLog()
    {
        return string.Concat(Directory.GetFiles(logFolder).Select(File.ReadAllText));
    }
}
