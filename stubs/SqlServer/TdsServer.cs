// Stand-in for SQL Server. It listens on loopback and speaks the part of TDS 7.4 that SqlClient sends
// for this project: PRELOGIN (no encryption), LOGIN7, SQL batches, RPC calls (sp_executesql) and
// transaction-manager requests. Every statement is run by
// SQLite, in one database file per catalog; what comes back is what SQLite computed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServer
{
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly string _folder;

        /// <summary>Starts listening on 127.0.0.1; port 0 takes a free port.</summary>
        public TdsServer(int aPort, string aFolder)
        {
            _folder = aFolder;
            Directory.CreateDirectory(aFolder);
            _listener = new TcpListener(IPAddress.Loopback, aPort);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        private void Accept()
        {
            while (true)
            {
                TcpClient lClient;
                try
                {
                    lClient = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                new Thread(() => new TdsSession(lClient, _folder).Run()) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }

    /// <summary>One client connection with its SQLite connection.</summary>
    internal sealed class TdsSession
    {
        private const byte DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private const byte TokenDone = 0xFD, TokenDoneProc = 0xFE, TokenDoneInProc = 0xFF;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private readonly string _folder;
        private readonly MemoryStream _buffer = new MemoryStream();
        private readonly BinaryWriter _out;
        private SqliteConnection _db;
        private long _transaction;

        public TdsSession(TcpClient aClient, string aFolder)
        {
            _client = aClient;
            _stream = aClient.GetStream();
            _folder = aFolder;
            _out = new BinaryWriter(_buffer, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                byte lType;
                byte[] lMessage;
                while ((lMessage = ReadMessage(out lType)) != null)
                {
                    try
                    {
                        switch (lType)
                        {
                            case 0x12: PreLogin(); break;
                            case 0x10: Login(lMessage); break;
                            case 0x01: Batch(lMessage); break;
                            case 0x03: Rpc(lMessage); break;
                            case 0x0E: TransactionManager(lMessage); break;
                            default: Done(TokenDone, 0x20, 0, 0); break;
                        }
                    }
                    catch (Exception ex) when (!(ex is IOException))
                    {
                        // A request that SQLite or this stand-in refuses comes back as an error.
                        _buffer.SetLength(0);
                        Error(ex.Message);
                        Done(TokenDone, DoneError, 0, 0);
                    }
                    Send();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                _db?.Dispose();
                _client.Close();
            }
        }

        #region Packets
        /// <summary>Reads the packets of one message; null when the client has gone.</summary>
        private byte[] ReadMessage(out byte aType)
        {
            var lMessage = new MemoryStream();
            byte[] lHeader = new byte[8];
            aType = 0;
            do
            {
                if (!ReadExactly(lHeader))
                {
                    return null;
                }
                aType = lHeader[0];
                byte[] lBody = new byte[(lHeader[2] << 8 | lHeader[3]) - 8];
                if (!ReadExactly(lBody))
                {
                    return null;
                }
                lMessage.Write(lBody, 0, lBody.Length);
            }
            while ((lHeader[1] & 0x01) == 0);
            return lMessage.ToArray();
        }

        private bool ReadExactly(byte[] aBuffer)
        {
            for (int lRead = 0, n; lRead < aBuffer.Length; lRead += n)
            {
                if ((n = _stream.Read(aBuffer, lRead, aBuffer.Length - lRead)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Sends the tokens written so far as a tabular result, in packets of 4096 bytes.</summary>
        private void Send()
        {
            byte[] lData = _buffer.ToArray();
            _buffer.SetLength(0);
            int lOffset = 0;
            byte lPacket = 1;
            do
            {
                int lLength = Math.Min(4088, lData.Length - lOffset);
                bool lLast = lOffset + lLength == lData.Length;
                byte[] lHeader = { 0x04, (byte)(lLast ? 1 : 0), (byte)((lLength + 8) >> 8), (byte)(lLength + 8), 0, 0, lPacket++, 0 };
                _stream.Write(lHeader, 0, 8);
                _stream.Write(lData, lOffset, lLength);
                lOffset += lLength;
            }
            while (lOffset < lData.Length);
        }
        #endregion

        #region Login
        private void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, MARS (off)
            _out.Write(new byte[] { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 });
        }

        private void Login(byte[] aLogin)
        {
            string lCatalog = Encoding.Unicode.GetString(aLogin, BitConverter.ToUInt16(aLogin, 68), BitConverter.ToUInt16(aLogin, 70) * 2);
            if (lCatalog.Length == 0)
            {
                lCatalog = "master";
            }
            // Any catalog name opens a SQLite file of that name in the folder, which
            // Microsoft.Data.Sqlite creates if it does not exist, and the user name and password
            // of the login are never read; SQL Server checks the credentials and refuses a login
            // to a database that does not exist.
            _db = new SqliteConnection("Data Source=" + Path.Combine(_folder, lCatalog + ".db"));
            _db.Open();

            EnvChange(1, B(lCatalog), B("master"));
            EnvChange(7, Concat(new byte[] { 5 }, Collation), new byte[] { 0 });
            byte[] lName = B("SQLite");
            _out.Write((byte)0xAD);
            _out.Write((ushort)(1 + 4 + lName.Length + 4));
            _out.Write(new byte[] { 1, 0x74, 0, 0, 4 });
            _out.Write(lName);
            _out.Write(new byte[] { 11, 0, 0, 0 });
            Done(TokenDone, 0, 0, 0);
        }
        #endregion

        #region Requests
        private void Batch(byte[] aMessage)
        {
            int lStart = BitConverter.ToInt32(aMessage, 0);
            Execute(Encoding.Unicode.GetString(aMessage, lStart, aMessage.Length - lStart), new List<KeyValuePair<string, object>>(), false);
        }

        /// <summary>Runs the RPC calls of the message: sp_executesql @stmt, @params, values is the only
        /// procedure that SqlClient calls here, by its id 10.</summary>
        private void Rpc(byte[] aMessage)
        {
            var lReader = new BinaryReader(new MemoryStream(aMessage), Encoding.Unicode);
            lReader.BaseStream.Position = lReader.ReadInt32();
            while (lReader.BaseStream.Position < aMessage.Length)
            {
                int lNameLength = lReader.ReadUInt16();
                int lProcId = lNameLength == 0xFFFF ? lReader.ReadUInt16() : -1;
                if (lProcId != 10)
                {
                    throw new NotSupportedException("Only sp_executesql is served here.");
                }
                lReader.ReadUInt16();
                var lParameters = new List<KeyValuePair<string, object>>();
                while (lReader.BaseStream.Position < aMessage.Length && aMessage[lReader.BaseStream.Position] < 0x80)
                {
                    string lName = new string(lReader.ReadChars(lReader.ReadByte()));
                    lReader.ReadByte();
                    lParameters.Add(new KeyValuePair<string, object>(lName, ReadValue(lReader)));
                }
                bool lMore = lReader.BaseStream.Position < aMessage.Length;
                if (lMore)
                {
                    lReader.ReadByte();
                }
                Execute((string)lParameters[0].Value, lParameters, true);
                Done(TokenDoneProc, (byte)(lMore ? DoneMore : 0), 0, 0);
            }
        }

        /// <summary>Begin, commit and rollback of a transaction map onto SQLite's.</summary>
        private void TransactionManager(byte[] aMessage)
        {
            int lRequest = BitConverter.ToUInt16(aMessage, BitConverter.ToInt32(aMessage, 0));
            byte[] lNone = { 0 };
            byte[] lDescriptor = Concat(new byte[] { 8 }, BitConverter.GetBytes(lRequest == 5 ? ++_transaction : _transaction));
            string lSql = lRequest == 5 ? "BEGIN" : lRequest == 7 ? "COMMIT" : lRequest == 8 ? "ROLLBACK" : null;
            using (var lCommand = new SqliteCommand(lSql ?? throw new NotSupportedException("Only begin, commit and rollback are served here."), _db))
            {
                lCommand.ExecuteNonQuery();
            }
            if (lRequest == 5)
            {
                EnvChange(8, lDescriptor, lNone);
            }
            else
            {
                EnvChange((byte)(lRequest == 7 ? 9 : 10), lNone, lDescriptor);
            }
            Done(TokenDone, 0, 0, 0);
        }
        #endregion

        #region Execution
        /// <summary>
        /// Runs SQL in SQLite and writes its results; a statement that SQLite refuses throws, and Run answers with an error.
        /// </summary>
        private void Execute(string aSql, List<KeyValuePair<string, object>> aParameters, bool aInProc)
        {
            byte lDone = aInProc ? TokenDoneInProc : TokenDone;
            // Only these two constructs are translated. information_schema.tables becomes a query
            // over sqlite_master with just a table_name column, so other columns such as
            // TABLE_SCHEMA fail here, unlike in SQL Server, and all other SQL Server syntax goes
            // to SQLite as written.
            string lSql = Regex.Replace(aSql, @"\binformation_schema\.tables\b", "(SELECT name AS table_name FROM sqlite_master WHERE type = 'table')", RegexOptions.IgnoreCase);
            lSql = Regex.Replace(lSql, @"\[?int\]?\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            var lResults = new List<List<object[]>>();
            var lNames = new List<string[]>();
            int lAffected;
            using (var lCommand = new SqliteCommand(lSql, _db))
            {
                // SQL Server matches parameter names without regard to case, SQLite does not.
                foreach (string lName in Regex.Matches(lSql, @"@\w+").Cast<Match>().Select(m => m.Value).Distinct())
                {
                    var lValue = aParameters.FirstOrDefault(p => string.Equals(p.Key, lName, StringComparison.OrdinalIgnoreCase));
                    if (lValue.Key != null)
                    {
                        lCommand.Parameters.AddWithValue(lName, lValue.Value ?? DBNull.Value);
                    }
                }
                using (SqliteDataReader lReader = lCommand.ExecuteReader())
                {
                    do
                    {
                        if (lReader.FieldCount == 0)
                        {
                            continue;
                        }
                        lNames.Add(Enumerable.Range(0, lReader.FieldCount).Select(lReader.GetName).ToArray());
                        var lRows = new List<object[]>();
                        while (lReader.Read())
                        {
                            var lRow = new object[lReader.FieldCount];
                            lReader.GetValues(lRow);
                            lRows.Add(lRow);
                        }
                        lResults.Add(lRows);
                    }
                    while (lReader.NextResult());
                    lAffected = lReader.RecordsAffected;
                }
            }

            for (int i = 0; i < lResults.Count; i++)
            {
                WriteTable(lNames[i], lResults[i]);
                Done(lDone, DoneMore | DoneCount, 0xC1, lResults[i].Count);
            }
            Done(lDone, (byte)((lAffected >= 0 ? DoneCount : 0) | (aInProc ? DoneMore : 0)), 0, Math.Max(lAffected, 0));
        }

        /// <summary>Writes column metadata and rows: integers as int, everything else as nvarchar(max).</summary>
        private void WriteTable(string[] aNames, List<object[]> aRows)
        {
            // Types come from the returned values, not from the declared columns. A column goes as
            // int only if it has at least one non-null value and every non-null value is a SQLite
            // integer, so an empty or all-NULL int column reaches SqlClient as nvarchar(max), as
            // do real and date values; SQL Server sends the declared column type.
            bool[] lIsInt = aNames.Select((n, i) => aRows.Select(r => r[i]).Where(v => v != DBNull.Value).DefaultIfEmpty("").All(v => v is long)).ToArray();
            _out.Write((byte)0x81);
            _out.Write((ushort)aNames.Length);
            for (int i = 0; i < aNames.Length; i++)
            {
                _out.Write(0);
                _out.Write((ushort)1);
                _out.Write(lIsInt[i] ? new byte[] { 0x26, 4 } : Concat(new byte[] { 0xE7, 0xFF, 0xFF }, Collation));
                _out.Write(B(aNames[i]));
            }
            foreach (object[] lRow in aRows)
            {
                _out.Write((byte)0xD1);
                for (int i = 0; i < lRow.Length; i++)
                {
                    if (lIsInt[i])
                    {
                        _out.Write((byte)(lRow[i] == DBNull.Value ? 0 : 4));
                        if (lRow[i] != DBNull.Value)
                        {
                            _out.Write((int)(long)lRow[i]);
                        }
                    }
                    else if (lRow[i] == DBNull.Value)
                    {
                        _out.Write(ulong.MaxValue);
                    }
                    else
                    {
                        // nvarchar(max) goes as one chunk of known length, then the terminator
                        byte[] lText = Encoding.Unicode.GetBytes(Convert.ToString(lRow[i]));
                        _out.Write((ulong)lText.Length);
                        if (lText.Length > 0)
                        {
                            _out.Write(lText.Length);
                            _out.Write(lText);
                        }
                        _out.Write(0);
                    }
                }
            }
        }

        /// <summary>Reads one RPC parameter value of the types SqlClient sends here: nvarchar and datetime.</summary>
        private static object ReadValue(BinaryReader aReader)
        {
            byte lType = aReader.ReadByte();
            if (lType == 0xE7 && aReader.ReadUInt16() != 0xFFFF)
            {
                aReader.ReadBytes(5);
                int lLength = aReader.ReadUInt16();
                return lLength == 0xFFFF ? null : Encoding.Unicode.GetString(aReader.ReadBytes(lLength));
            }
            // Any other parameter type, such as int, fails the request with NotSupportedException,
            // where SQL Server accepts it; a datetime parameter is bound as a DateTime, which
            // Microsoft.Data.Sqlite stores as text, not as a SQL Server datetime.
            if (lType != 0x6F || aReader.ReadByte() != 8)
            {
                throw new NotSupportedException("TDS type 0x" + lType.ToString("X2") + " is not served here.");
            }
            // datetime: days since 1900-01-01 and 1/300 seconds since midnight
            return aReader.ReadByte() == 0 ? (object)null : new DateTime(1900, 1, 1).AddDays(aReader.ReadInt32()).AddMilliseconds(aReader.ReadUInt32() * 10 / 3.0);
        }
        #endregion

        #region Tokens
        private void Done(byte aToken, byte aStatus, ushort aCommand, long aCount)
        {
            _out.Write(aToken);
            _out.Write((ushort)aStatus);
            _out.Write(aCommand);
            _out.Write(aCount);
        }

        private void EnvChange(byte aType, byte[] aNew, byte[] aOld)
        {
            _out.Write((byte)0xE3);
            _out.Write((ushort)(1 + aNew.Length + aOld.Length));
            _out.Write(aType);
            _out.Write(aNew);
            _out.Write(aOld);
        }

        private void Error(string aMessage)
        {
            byte[] lServer = B("SQLite"), lText = Encoding.Unicode.GetBytes(aMessage);
            _out.Write((byte)0xAA);
            _out.Write((ushort)(4 + 1 + 1 + 2 + lText.Length + lServer.Length + 1 + 4));
            // The error number is always 50000, whatever SQLite or this code refused, so
            // SqlException.Number is always 50000 here; SQL Server sends the number of the actual
            // error.
            _out.Write(50000);
            _out.Write(new byte[] { 1, 16 });
            _out.Write((ushort)aMessage.Length);
            _out.Write(lText);
            _out.Write(lServer);
            _out.Write((byte)0);
            _out.Write(1);
        }

        /// <summary>A B_VARCHAR: length in characters, then UTF-16.</summary>
        private static byte[] B(string aText)
        {
            return Concat(new[] { (byte)aText.Length }, Encoding.Unicode.GetBytes(aText));
        }

        private static byte[] Concat(byte[] aFirst, byte[] aSecond)
        {
            return aFirst.Concat(aSecond).ToArray();
        }
        #endregion
    }
}
