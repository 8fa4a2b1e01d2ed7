/*
 * Supplies shared plumbing for the order status jobs: the main connection string, single-value
 * lookups in the mstparameters table, an optional daily log file and lenient converters from
 * database values to strings, booleans and numbers. WriteLog is static, rereads its folder and
 * on/off switch from app settings on each call and swallows its own failures, so logging cannot
 * stop the caller.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json.Linq;


namespace OrderStatusLib
{
    public class Helper
    {
        private static int m_DebugLogStatus;
        public static int DebugLogStatus
        {
            set { m_DebugLogStatus = value; }
            get { return m_DebugLogStatus; }
        }
        private static int m_AssemblyID;
        /// <summary>
        /// Static and shared process-wide; WriteLog sets it to 48 just before naming the file, so
        /// the log file name carries 48.
        /// </summary>
        public static int AssemblyID
        {
            set { m_AssemblyID = value; }
            get { return m_AssemblyID; }
        }

        /// <summary>
        /// Returns null when the DbConnectionStringMain key is absent.
        /// </summary>
        public string GetConnectionString()
        {
            return ConfigurationManager.AppSettings["DbConnectionStringMain"];
        }
        public static void WriteLog(String logMessage)
        {
            WriteLog(logMessage, null);
        }
        public static void WriteLog(String LogMessage, Exception LogException = null)
        {
            try
            {
                AssemblyID = 48;
                TextWriter FileOutPut = null;
                //Get Path Location
                String pathLocation = Application.StartupPath;
                // When set, LogFileLocation replaces the application's startup folder as the log
                // root; the log subfolder is created even when logging is switched off.
                if (ConfigurationManager.AppSettings["LogFileLocation"] != null)
                {
                    pathLocation = ConfigurationManager.AppSettings["LogFileLocation"];
                }
                //Create Log Directory
                string LogDirectory = "\\NSEOrderStatus.Log";

                if (!(Directory.Exists(pathLocation + LogDirectory)))
                {
                    Directory.CreateDirectory(pathLocation + LogDirectory);
                }
                //Disable/Enable logging
                if (ConfigurationManager.AppSettings["DebugLog"].ToString() == "1")
                {
                    // Only a DebugLog value of exactly "1" gets here, and a missing DebugLog key
                    // throws into the empty catch. The name is the date as dd-MMM-yyyy followed by
                    // AssemblyID-48.Log, so a day's messages share one file that AppendText
                    // creates when absent.
                    string logFilePath = pathLocation + LogDirectory + "\\" + System.DateTime.Now.ToString("dd-MMM-yyyy") + "AssemblyID-" + AssemblyID.ToString() + ".Log";
                    FileOutPut = File.AppendText(logFilePath);

                    // Exception details are written before the message line and carry no timestamp
                    // of their own.
                    if (LogException != null)
                    {
                        FileOutPut.WriteLine(" ## Source : " + LogException.Source);
                        FileOutPut.WriteLine(" ## StackTrace : " + LogException.StackTrace);
                        if (LogException.InnerException != null)
                        {
                            FileOutPut.WriteLine(" ## InnerException : " + LogException.InnerException.Message);
                        }
                    }
                    FileOutPut.WriteLine(System.DateTime.Now.ToString("dd-MMM-yyyy-HH-mm-ss") + " : " + LogMessage);
                    FileOutPut.Flush();
                    FileOutPut.Close();
                    FileOutPut.Dispose();
                }
            }
            catch (Exception)
            {
            }
        }


        /// <summary>
        /// Returns an empty string both when no row matches and when ParaValue is NULL, since
        /// Convert.ToString maps null and DBNull to empty; a null code is sent as empty text.
        /// </summary>
        public string GetValueFromMstParameters(string paraCode)
        {
            string ParaValue = string.Empty;
            string connString = GetConnectionString();
            using (SqlConnection conn = new SqlConnection(connString))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = "select ParaValue from mstparameters where paracode = @paraCode";
                cmd.Parameters.AddWithValue("@paraCode", paraCode ?? string.Empty);
                cmd.Connection = conn;
                conn.Open();
                ParaValue = Convert.ToString(cmd.ExecuteScalar());
            }

            return ParaValue;
        }

        public static string ConvToString(Object theValue)
        {
            if (Convert.IsDBNull(theValue)) return string.Empty;
            return Convert.ToString(theValue);
        }

        /// <summary>
        /// Case-insensitive "yes" and "on" give true, numeric strings give true when nonzero ("2"
        /// true, "0" false), and other strings go to Convert.ToBoolean, which accepts only true or
        /// false, so "no" throws and the catch returns false.
        /// </summary>
        public static bool ConvToBool(Object theValue)
        {
            try
            {
                if (Convert.IsDBNull(theValue)) return false;
                if (theValue is string)
                {
                    switch (theValue.ToString().ToLower())
                    {
                        case "yes":
                        case "on":
                            return true;
                        default:
                            if (Helper.IsNumeric(theValue))
                                return Convert.ToBoolean(Convert.ToDouble(theValue));
                            break;
                    }
                }
                return Convert.ToBoolean(theValue);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Parses with the current culture; a null value makes ToString throw, which the catch
        /// turns into false.
        /// </summary>
        public static bool IsNumeric(Object theValue)
        {
            try
            {
                if (Convert.IsDBNull(theValue)) return false;
                double val;
                return double.TryParse(theValue.ToString(), out val);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Yields 0 for null, DBNull, decimals such as "12.5" and values outside int range, so a 0
        /// result can't be told apart from a real zero.
        /// </summary>
        public static int ConvToInt(Object theValue)
        {
            int outVal = 0;
            if ((theValue == null) || (Convert.IsDBNull(theValue)) || (!int.TryParse(theValue.ToString(), out outVal)))
                outVal = 0;
            return outVal;
        }

        public static long ConvToLong(Object theValue)
        {
            long outVal = 0;
            if ((theValue == null) || (Convert.IsDBNull(theValue)) || (!long.TryParse(theValue.ToString(), out outVal)))
                outVal = 0;
            return outVal;
        }

    }
}
