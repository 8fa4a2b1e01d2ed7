/*
 * Stand-in for SQL Server (outside code that can't be had here): a small TDS 7.4 server on
 * 127.0.0.1 that System.Data.SqlClient logs in to without encryption. It answers the
 * mstparameters select sent through sp_executesql and runs the three procedures of
 * src/Schema.sql over the same tables, which load from a JSON data file and are written back to
 * it after each change. Any other request gets a SQL error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class SqlServer
    {
        private static readonly object tablesLock = new object();
        private readonly TcpListener listener;
        private readonly string dataFile;

        public SqlServer(int port, string dataFile)
        {
            this.dataFile = dataFile;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
        }

        public void Run()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte type;
                byte[] message;
                while ((message = ReadMessage(stream, out type)) != null)
                {
                    byte[] reply;
                    if (type == 0x12)
                        // PRELOGIN: VERSION and ENCRYPTION options, encryption not supported.
                        reply = new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 14, 0, 0, 0, 0, 0, 2 };
                    else if (type == 0x10)
                        reply = LoginReply();
                    else if (type == 0x03)
                        reply = Rpc(new BinaryReader(new MemoryStream(message)));
                    else
                        reply = Error("Only RPC requests are served.");
                    // Replies are cut into packets of 4088 data bytes plus the 8-byte header, a
                    // fixed 4096, where SQL Server splits replies by the packet size agreed at
                    // login.
                    for (int offset = 0, id = 1; offset < reply.Length; offset += 4088, id++)
                    {
                        int length = Math.Min(4088, reply.Length - offset);
                        byte[] header = { 4, (byte)(offset + length == reply.Length ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, (byte)id, 0 };
                        stream.Write(header, 0, 8);
                        stream.Write(reply, offset, length);
                    }
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            do
            {
                if (!ReadFully(stream, header)) { type = 0; return null; }
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body)) { type = 0; return null; }
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = stream.Read(buffer, read, buffer.Length - read)) <= 0) return false;
            return true;
        }

        /// <summary>
        /// Accepts every login without checking the user name or password, whereas SQL Server
        /// refuses a login it cannot verify.
        /// </summary>
        private static byte[] LoginReply()
        {
            return Tokens(w =>
            {
                // ENVCHANGE: the default collation (Latin1, case-insensitive) for character parameters.
                w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0, 0 });
                w.Write((byte)0xAD);
                w.Write((ushort)(1 + 4 + 1 + 2 * "Stubs".Length + 4));
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                WriteText(w, "Stubs", false);
                w.Write(new byte[] { 14, 0, 0, 0 });
                WriteDone(w, 0, 0);
            });
        }

        private byte[] Rpc(BinaryReader r)
        {
            try
            {
                r.ReadBytes(r.ReadInt32() - 4);
                ushort nameLength = r.ReadUInt16();
                string procedure = nameLength == 0xFFFF ? (r.ReadUInt16() == 10 ? "sp_executesql" : "") : Encoding.Unicode.GetString(r.ReadBytes(nameLength * 2));
                procedure = procedure.Replace("[", "").Replace("]", "").Replace("dbo.", "");
                r.ReadUInt16();
                List<object> values = new List<object>();
                while (r.BaseStream.Position < r.BaseStream.Length)
                {
                    r.ReadBytes(r.ReadByte() * 2 + 1);
                    values.Add(ReadValue(r));
                }
                lock (tablesLock)
                {
                    JObject tables = JObject.Parse(File.ReadAllText(dataFile));
                    string[] columns;
                    switch (procedure)
                    {
                        case "sp_executesql":
                            // Only this one exact statement text is answered; any other text sent
                            // through sp_executesql falls through to the missing-procedure error,
                            // where SQL Server would run any valid statement.
                            if ((string)values[0] != "select ParaValue from mstparameters where paracode = @paraCode") break;
                            return Result(new[] { "ParaValue" }, tables["mstparameters"].Where(row => (string)row["paracode"] == (string)values[2]));
                        case "usp_GetNSERequestDetails":
                            return Result(new[] { "registered_userid", "registered_password", "registered_code" }, tables["NSERequestDetails"].Where(row => (long)row["platformid"] == Convert.ToInt64(values[0])));
                        case "usp_UpdateMFOrderStatus":
                            columns = new[] { "trxn_status", "order_remark", "AUTHORIZED_DATE_TIME" };
                            int updated = 0;
                            foreach (XmlElement order in Elements(values[0], "/ArrayOfNSEActualRequest/NSEActualRequest"))
                                foreach (JToken row in tables["MFOrder"].Where(row => (string)row["ref_no"] == Text(order, "ref_no")))
                                {
                                    foreach (string column in columns) row[column] = Text(order, column);
                                    updated++;
                                }
                            return Save(tables, updated);
                        case "usp_SIPInstallmentDue_NSE":
                            columns = new[] { "UCC", "client_name", "sip_reg_number", "installment_amt", "due_date" };
                            List<XmlElement> installments = Elements(values[0], "/ArrayOfNSEReturn_message/NSEReturn_message");
                            foreach (XmlElement installment in installments)
                                ((JArray)tables["SIPInstallmentDue_NSE"]).Add(new JObject(columns.Select(column => new JProperty(column, Text(installment, column)))));
                            return Save(tables, installments.Count);
                    }
                    return Error("Could not find stored procedure or statement '" + procedure + "'.");
                }
            }
            catch (Exception ex)
            {
                return Error(ex.Message);
            }
        }

        private static object ReadValue(BinaryReader r)
        {
            byte type = r.ReadByte();
            if (type == 0x26)
            {
                r.ReadByte();
                byte[] bytes = r.ReadBytes(r.ReadByte());
                long value = 0;
                for (int i = bytes.Length - 1; i >= 0; i--) value = value << 8 | bytes[i];
                return value;
            }
            if (type == 0xE7 || type == 0xEF)
            {
                ushort maxLength = r.ReadUInt16();
                r.ReadBytes(5);
                if (maxLength == 0xFFFF) return ReadPlp(r);
                ushort length = r.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(length));
            }
            if (type == 0xF1)
            {
                r.ReadByte();
                return ReadPlp(r);
            }
            // Only int-n, nvarchar, nchar and xml parameters are read, and any other type fails
            // the whole call, while SQL Server accepts every TDS parameter type.
            throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported.");
        }

        private static string ReadPlp(BinaryReader r)
        {
            if (r.ReadUInt64() == ulong.MaxValue) return null;
            MemoryStream text = new MemoryStream();
            for (int length; (length = r.ReadInt32()) != 0; )
                text.Write(r.ReadBytes(length), 0, length);
            return Encoding.Unicode.GetString(text.ToArray()).TrimStart('\uFEFF');
        }

        private static List<XmlElement> Elements(object xml, string path)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml((string)xml);
            return document.SelectNodes(path).Cast<XmlElement>().ToList();
        }

        private static string Text(XmlElement element, string name)
        {
            return element[name] == null ? null : element[name].InnerText;
        }

        private byte[] Save(JObject tables, int rowCount)
        {
            File.WriteAllText(dataFile, tables.ToString(Newtonsoft.Json.Formatting.Indented));
            return Tokens(w => WriteDone(w, 0x10, rowCount));
        }

        private static byte[] Result(string[] columns, IEnumerable<JToken> rows)
        {
            return Tokens(w =>
            {
                // Every column is described as nullable nvarchar(4000) whatever the stored data
                // holds, unlike SQL Server, which reports each column's declared type.
                w.Write((byte)0x81);
                w.Write((ushort)columns.Length);
                foreach (string column in columns)
                {
                    // UserType, nullable flag, then nvarchar(4000) with the default collation.
                    w.Write(new byte[] { 0, 0, 0, 0, 1, 0, 0xE7, 0x40, 0x1F, 9, 4, 0xD0, 0, 0 });
                    WriteText(w, column, false);
                }
                int count = 0;
                foreach (JToken row in rows)
                {
                    w.Write((byte)0xD1);
                    foreach (string column in columns)
                    {
                        string value = (string)row[column];
                        if (value == null) w.Write(ushort.MaxValue);
                        else WriteText(w, value, true);
                    }
                    count++;
                }
                WriteDone(w, 0x10, count);
            });
        }

        private static byte[] Error(string message)
        {
            return Tokens(w =>
            {
                w.Write((byte)0xAA);
                w.Write((ushort)(4 + 1 + 1 + 2 + 2 * message.Length + 1 + 2 * "Stubs".Length + 1 + 4));
                // Every failure is reported as error 50000 at severity 16, where SQL Server gives
                // each kind of error its own number, such as 2812 for a missing stored procedure.
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                WriteText(w, "Stubs", false);
                w.Write((byte)0);
                w.Write(1);
                WriteDone(w, 0x02, 0);
            });
        }

        private static void WriteText(BinaryWriter w, string text, bool byteLength)
        {
            if (byteLength) w.Write((ushort)(text.Length * 2));
            else w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static void WriteDone(BinaryWriter w, ushort status, long rowCount)
        {
            w.Write((byte)0xFD);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rowCount);
        }

        private static byte[] Tokens(Action<BinaryWriter> write)
        {
            MemoryStream tokens = new MemoryStream();
            using (BinaryWriter w = new BinaryWriter(tokens))
                write(w);
            return tokens.ToArray();
        }
    }
}
