// Stands in for Microsoft SQL Server as System.Data.SqlClient reaches it: a TDS 7.4 listener on loopback
// (port "Ports:SqlServer") without encryption that runs the SQL it is sent on SQLite (Microsoft.Data.Sqlite),
// so that SQL is SQLite's dialect. One database file per run ("SqlServer:DatabaseFile", made anew at start),
// one SQLite connection per client connection. It answers PRELOGIN, LOGIN7, SQL batches, RPC calls of
// sp_executesql and of procedures made by a "CREATE PROCEDURE name AS <body>" batch (kept in memory, the
// RPC's @parameters bound by name), transaction-manager begin/commit/rollback, attention and connection reset.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;

namespace StandIns;

/// <summary>
/// Accepts client connections on a TCP port and gives each one a Session with its own SQLite
/// connection, all on one shared database file. The Session reads TDS messages on a separate task
/// into a channel and answers them one at a time, splitting each answer into packets of the size
/// agreed at login. Stored procedures are kept in a dictionary shared by every session. Unlike SQL
/// Server, it accepts any login, keeps no data between runs and reports errors with numbers of its
/// own.
/// </summary>
public class SqlServerStandIn : BackgroundService
{
    private readonly IConfiguration _config;
    private readonly ILogger<SqlServerStandIn> _logger;
    private readonly ConcurrentDictionary<string, string> _procedures = new(StringComparer.OrdinalIgnoreCase);
    private string _connectionString;
    private int _lastSpid = 50;

    public SqlServerStandIn(IConfiguration config, ILogger<SqlServerStandIn> logger)
    {
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The file and its SQLite side files are deleted on every start, so, unlike SQL Server, no
        // data lasts from one run to the next.
        var file = Path.GetFullPath(_config["SqlServer:DatabaseFile"]);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        foreach (var suffix in new[] { "", "-wal", "-shm", "-journal" })
        {
            File.Delete(file + suffix);
        }
        _connectionString = new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
        using (var db = new SqliteConnection(_connectionString))
        {
            db.Open();
            using var wal = db.CreateCommand();
            wal.CommandText = "PRAGMA journal_mode=WAL";
            wal.ExecuteNonQuery();
        }

        var listener = new TcpListener(IPAddress.Loopback, _config.GetValue<int>("Ports:SqlServer"));
        listener.Start();
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(stoppingToken);
                _ = Task.Run(() => ServeAsync(client, stoppingToken));
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken stoppingToken)
    {
        using (client)
        using (var db = new SqliteConnection(_connectionString))
        {
            try
            {
                db.Open();
                await new Session(this, client.GetStream(), db, (ushort)Interlocked.Increment(ref _lastSpid)).RunAsync(stoppingToken);
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is OperationCanceledException)
            {
            }
            catch (Exception e)
            {
                _logger.LogError(e, "SQL Server stand-in: connection ended");
            }
        }
    }

    private sealed class Session
    {
        private static readonly Regex _createProcedure = new(@"^\s*CREATE\s+PROC(?:EDURE)?\s+([^\s(]+).*?\bAS\b(.*)$",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex _parameterName = new(@"@\w+");
        private readonly SqlServerStandIn _server;
        private readonly NetworkStream _stream;
        private readonly SqliteConnection _db;
        private readonly ushort _spid;
        private int _packetSize = 4096;
        private byte _packetId;
        private long _transaction;
        private long _lastTransaction;

        public Session(SqlServerStandIn server, NetworkStream stream, SqliteConnection db, ushort spid)
        {
            _server = server;
            _stream = stream;
            _db = db;
            _spid = spid;
        }

        public async Task RunAsync(CancellationToken stoppingToken)
        {
            var messages = Channel.CreateUnbounded<(byte Type, byte Status, byte[] Data)>();
            _ = ReadMessagesAsync(messages.Writer, stoppingToken);
            await foreach (var (type, status, data) in messages.Reader.ReadAllAsync(stoppingToken))
            {
                // A reset here only rolls back the open transaction, whereas SQL Server also
                // resets the rest of the session state, such as SET options and temporary tables.
                if ((status & 0x08) != 0 && _transaction != 0)
                {
                    // Reset connection (a pooled connection taken again): an open transaction is rolled back.
                    _transaction = 0;
                    try
                    {
                        Execute("ROLLBACK");
                    }
                    catch (SqliteException)
                    {
                        // SQLite had already ended it
                    }
                }

                var response = new TdsWriter();
                var packetSize = _packetSize;
                try
                {
                    switch (type)
                    {
                        case 0x12:
                            PreLogin(response);
                            break;
                        case 0x10:
                            packetSize = Login(data, response);
                            break;
                        case 0x01:
                            Batch(data, response);
                            break;
                        case 0x03:
                            Rpc(data, response);
                            break;
                        case 0x0E:
                            TransactionRequest(data, response);
                            break;
                        case 0x06:
                            response.DoneToken(TdsWriter.Done, TdsWriter.DoneAttention, 0, 0);
                            break;
                        default:
                            throw new NotSupportedException($"The SQL Server stand-in does not take TDS messages of type 0x{type:X2}.");
                    }
                }
                catch (Exception e) when (e is NotSupportedException || e is IndexOutOfRangeException
                    || e is ArgumentException || e is InvalidCastException || e is OverflowException)
                {
                    response = new TdsWriter().Error(50000, e.Message).DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
                }
                await SendAsync(response.ToArray(), stoppingToken);
                _packetSize = packetSize;
            }
        }

        // Reads the client's messages (one or more packets each, the last with the end-of-message bit) while
        // the one before runs, so an attention stops a running SQLite statement.
        private async Task ReadMessagesAsync(ChannelWriter<(byte, byte, byte[])> messages, CancellationToken stoppingToken)
        {
            var header = new byte[8];
            try
            {
                while (true)
                {
                    var payload = new MemoryStream();
                    await _stream.ReadExactlyAsync(header, stoppingToken);
                    var (type, status) = (header[0], header[1]);
                    while (true)
                    {
                        var body = new byte[(header[2] << 8 | header[3]) - 8];
                        await _stream.ReadExactlyAsync(body, stoppingToken);
                        payload.Write(body);
                        if ((header[1] & 0x01) != 0)
                        {
                            break;
                        }
                        await _stream.ReadExactlyAsync(header, stoppingToken);
                    }
                    if ((header[1] & 0x02) != 0)
                    {
                        continue; // the client asked that this message be ignored
                    }
                    if (type == 0x06)
                    {
                        SQLitePCL.raw.sqlite3_interrupt(_db.Handle);
                    }
                    await messages.WriteAsync((type, status, payload.ToArray()), stoppingToken);
                }
            }
            catch (Exception)
            {
                messages.TryComplete(); // the connection closed or sent what is no TDS: the session ends
            }
        }

        private async Task SendAsync(byte[] data, CancellationToken stoppingToken)
        {
            var packets = new MemoryStream();
            var offset = 0;
            do
            {
                var length = Math.Min(_packetSize - 8, data.Length - offset);
                var last = offset + length == data.Length;
                packets.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8),
                    (byte)(_spid >> 8), (byte)_spid, ++_packetId, 0 });
                packets.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
            await _stream.WriteAsync(packets.ToArray(), stoppingToken);
        }

        private static void PreLogin(TdsWriter response)
        {
            // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT (ours), MARS (off); each as token, offset, length.
            byte[][] values = { new byte[] { 16, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[] { 0 } };
            byte[] tokens = { 0, 1, 2, 4 };
            var offset = 5 * values.Length + 1;
            for (var i = 0; i < values.Length; i++)
            {
                response.Byte(tokens[i]).Byte((byte)(offset >> 8)).Byte((byte)offset).Byte(0).Byte((byte)values[i].Length);
                offset += values[i].Length;
            }
            response.Byte(0xFF);
            foreach (var value in values)
            {
                response.Raw(value);
            }
        }

        /// <summary>
        /// No user name or password is read, so every login succeeds, and any database name is
        /// echoed back even though all share one file; SQL Server rejects bad credentials and
        /// unknown databases.
        /// </summary>
        private static int Login(byte[] data, TdsWriter response)
        {
            var packetSize = BitConverter.ToInt32(data, 8);
            packetSize = packetSize < 512 || packetSize > 32767 ? 4096 : packetSize;
            var database = Encoding.Unicode.GetString(data, BitConverter.ToUInt16(data, 68), 2 * BitConverter.ToUInt16(data, 70));
            response.EnvChange(1, database.Length == 0 ? "master" : database, "master")
                .EnvChange(7, TdsWriter.Collation, Array.Empty<byte>())
                .EnvChange(4, packetSize.ToString(), "4096")
                .LoginAck("SQL Server stand-in")
                .DoneToken(TdsWriter.Done, 0, 0, 0);
            return packetSize;
        }

        private void Batch(byte[] data, TdsWriter response)
        {
            var reader = new TdsReader(data, 0);
            reader.SkipAllHeaders();
            var sql = Encoding.Unicode.GetString(data, reader.Position, data.Length - reader.Position);
            var procedure = _createProcedure.Match(sql);
            if (procedure.Success)
            {
                // The procedure is kept only in memory and is shared by all sessions. The
                // parameter list between the name and AS is dropped, so the RPC's parameters bind
                // only to @names in the body.
                _server._procedures[ProcedureName(procedure.Groups[1].Value)] = procedure.Groups[2].Value;
                response.DoneToken(TdsWriter.Done, 0, 0, 0);
                return;
            }
            Run(sql, new List<KeyValuePair<string, object>>(), response, TdsWriter.Done);
        }

        private void Rpc(byte[] data, TdsWriter response)
        {
            var reader = new TdsReader(data, 0);
            reader.SkipAllHeaders();
            while (reader.More)
            {
                var nameLength = reader.UShort();
                var name = nameLength == 0xFFFF ? (reader.UShort() == 10 ? "sp_executesql" : "") : reader.Unicode(nameLength);
                reader.UShort(); // option flags
                var parameters = new List<KeyValuePair<string, object>>();
                while (reader.More && reader.Peek < 0x80)
                {
                    var parameterName = reader.Unicode(reader.Byte());
                    reader.Byte(); // status flags (by-reference, default)
                    parameters.Add(new(parameterName, reader.Value()));
                }
                if (reader.More)
                {
                    reader.Byte(); // batch flag before the next RPC
                }

                var ok = true;
                if (ProcedureName(name).Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
                {
                    ok = Run((string)parameters[0].Value, parameters.Skip(2).ToList(), response, TdsWriter.DoneInProc);
                }
                else if (_server._procedures.TryGetValue(ProcedureName(name), out var body))
                {
                    ok = Run(body, parameters, response, TdsWriter.DoneInProc);
                }
                else
                {
                    ok = false;
                    response.Error(2812, $"Could not find stored procedure '{name}'.");
                }
                // The status is always 0 or -6, and output parameters are never sent back, whereas
                // SQL Server returns the procedure's RETURN value and its output parameters.
                response.Byte(0x79).Int(ok ? 0 : -6); // RETURNSTATUS
                response.DoneToken(TdsWriter.DoneProc, (ushort)((ok ? 0 : TdsWriter.DoneError) | (reader.More ? TdsWriter.DoneMore : 0)), 0, 0);
            }
        }

        private static string ProcedureName(string name) => name.Split('.')[^1].Trim('[', ']');

        // Runs SQLite statements; each result set is answered as COLMETADATA, ROWs and a DONE(IN PROC) with
        // its row count, a SQLite error as an ERROR token. In a batch a final DONE carries the rows changed.
        private bool Run(string sql, List<KeyValuePair<string, object>> parameters, TdsWriter response, byte doneToken)
        {
            using var command = _db.CreateCommand();
            command.CommandText = sql;
            foreach (Match reference in _parameterName.Matches(sql))
            {
                var given = parameters.FirstOrDefault(p => string.Equals(p.Key, reference.Value, StringComparison.OrdinalIgnoreCase));
                if (given.Key != null && !command.Parameters.Contains(reference.Value))
                {
                    command.Parameters.AddWithValue(reference.Value, given.Value ?? DBNull.Value);
                }
            }
            var changed = -1;
            var ok = true;
            try
            {
                using var reader = command.ExecuteReader();
                do
                {
                    if (reader.FieldCount == 0)
                    {
                        continue;
                    }
                    var names = new string[reader.FieldCount];
                    var declared = new string[reader.FieldCount];
                    for (var i = 0; i < names.Length; i++)
                    {
                        names[i] = reader.GetName(i);
                        try
                        {
                            declared[i] = reader.GetDataTypeName(i);
                        }
                        catch (InvalidOperationException)
                        {
                            declared[i] = "";
                        }
                    }
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[names.Length];
                        reader.GetValues(row);
                        rows.Add(row);
                    }
                    response.ResultSet(names, declared, rows);
                    response.DoneToken(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, TdsWriter.SelectCommand, rows.Count);
                }
                while (reader.NextResult());
                changed = reader.RecordsAffected;
            }
            catch (SqliteException e) when (e.SqliteErrorCode == 9)
            {
                // interrupted by an attention, which is answered on its own
            }
            catch (Exception e)
            {
                ok = false;
                // Error numbers are 50000 plus the SQLite code rather than SQL Server's own
                // numbers, so code that tests SqlException.Number sees other values.
                response.Error(e is SqliteException sqlite ? 50000 + sqlite.SqliteErrorCode : 50000, e.Message);
            }
            if (doneToken == TdsWriter.Done)
            {
                response.DoneToken(TdsWriter.Done, (ushort)(ok ? (changed >= 0 ? TdsWriter.DoneCount : 0) : TdsWriter.DoneError), 0,
                    Math.Max(changed, 0));
            }
            else if (changed >= 0)
            {
                response.DoneToken(doneToken, TdsWriter.DoneMore | TdsWriter.DoneCount, 0, changed);
            }
            return ok;
        }

        private void TransactionRequest(byte[] data, TdsWriter response)
        {
            var reader = new TdsReader(data, 0);
            reader.SkipAllHeaders();
            var request = reader.UShort();
            try
            {
                switch (request)
                {
                    case 5: // TM_BEGIN_XACT
                        // The isolation level in the request is ignored. BEGIN IMMEDIATE takes
                        // SQLite's database-wide write lock, so writes from other connections wait
                        // until commit, where SQL Server locks rows or pages.
                        Execute("BEGIN IMMEDIATE");
                        _transaction = ++_lastTransaction;
                        response.EnvChange(8, BitConverter.GetBytes(_transaction), Array.Empty<byte>());
                        break;
                    case 7: // TM_COMMIT_XACT
                    case 8: // TM_ROLLBACK_XACT
                        Execute(request == 7 ? "COMMIT" : "ROLLBACK");
                        response.EnvChange((byte)(request == 7 ? 9 : 10), Array.Empty<byte>(), BitConverter.GetBytes(_transaction));
                        _transaction = 0;
                        break;
                    default:
                        // Savepoints and the other transaction-manager requests that SQL Server
                        // accepts end here with an error.
                        throw new NotSupportedException($"The SQL Server stand-in does not take transaction requests of type {request}.");
                }
                response.DoneToken(TdsWriter.Done, 0, 0, 0);
            }
            catch (Exception e)
            {
                response.Error(e is SqliteException sqlite ? 50000 + sqlite.SqliteErrorCode : 50000, e.Message)
                    .DoneToken(TdsWriter.Done, TdsWriter.DoneError, 0, 0);
            }
        }

        private void Execute(string sql)
        {
            using var command = _db.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
