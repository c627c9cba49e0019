// Stand-in for SQL Server, not the real server: it speaks just enough TDS for Mono's SqlClient and
// runs the statements that SQLBackupManager sends (USE, ALTER DATABASE, BACKUP, RESTORE) on the
// database files of one data folder. Start: mono SqlServer.exe PORT DATA_FOLDER LOGIN PASSWORD
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace RENRAVEL.Utils.SQLBackup.Stubs
{
    public class SqlServerStandIn
    {
        private static readonly byte[] PreloginReply = { 0, 0, 0x0B, 0, 6, 1, 0, 0x11, 0, 1, 0xFF, 0x0E, 0, 0x0F, 0xA0, 0, 0, 2 };
        private static readonly byte[] CollationChange = { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0 };
        private const string Missing = "Database '{0}' does not exist. Make sure that the name is entered correctly.";

        private readonly TcpListener listener;
        private readonly string login;
        private readonly string password;
        // Database name -> (logical file name -> path).
        private readonly Dictionary<string, Dictionary<string, string>> databases = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Restricted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public int Port
        {
            get { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        }

        public SqlServerStandIn(int port, string dataFolder, string login, string password)
        {
            this.login = login;
            this.password = password;
            databases["master"] = NameMap<string>();
            foreach (string path in Directory.GetFiles(dataFolder, "*.mdf"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                databases[name] = NameMap<string>();
                databases[name][name] = path;
                databases[name][name + "_log"] = Path.Combine(dataFolder, name + "_log.ldf");
            }
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); new Thread(() => Serve(client)) { IsBackground = true }.Start(); } }) { IsBackground = true }.Start();
        }

        static void Main(string[] args)
        {
            Console.WriteLine(new SqlServerStandIn(int.Parse(args[0]), args[1], args[2], args[3]).Port);
            Thread.Sleep(Timeout.Infinite);
        }

        private static Dictionary<string, T> NameMap<T>()
        {
            return new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream stream = client.GetStream();
                    BinaryReader reader = new BinaryReader(stream);
                    while (true)
                    {
                        MemoryStream message = new MemoryStream();
                        byte[] header;
                        do
                        {
                            header = reader.ReadBytes(8);
                            if (header.Length < 8) return;
                            byte[] payload = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                            message.Write(payload, 0, payload.Length);
                        } while ((header[1] & 1) == 0);
                        message.Position = 0;
                        // The prelogin reply is a fixed byte string, whatever the client sends,
                        // whereas SQL Server answers the client's own prelogin options.
                        byte[] reply = header[0] == 0x12 ? PreloginReply : header[0] == 0x10 ? Login(message.ToArray()) : Execute(new BinaryReader(message));
                        byte[] packet = Join(new byte[] { 4, 1, (byte)((reply.Length + 8) >> 8), (byte)(reply.Length + 8), 0, 0, 0, 0 }, reply);
                        stream.Write(packet, 0, packet.Length);
                    }
                }
            }
            catch (Exception)
            {
                // A socket closed mid-request, or a request that this stand-in can't read, ends the connection.
            }
        }

        private byte[] Login(byte[] message)
        {
            Func<int, string> field = at => Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), 2 * BitConverter.ToUInt16(message, at + 2));
            for (int i = BitConverter.ToUInt16(message, 44), end = i + 2 * BitConverter.ToUInt16(message, 46); i < end; i++)
            {
                int b = message[i] ^ 0xA5;
                message[i] = (byte)(b << 4 | b >> 4);
            }
            string user = field(40);
            if (user != login || field(44) != password) return Error(18456, 14, "Login failed for user '{0}'.", user);
            string program = "Microsoft SQL Server";
            return Join(CollationChange, (byte)0xAD, (ushort)(10 + 2 * program.Length), new byte[] { 1, 0x74, 0, 0, 4, (byte)program.Length }, program, new byte[] { 0x0E, 0, 0x0F, 0xA0 }, Done(0));
        }

        private static byte[] Done(byte status)
        {
            return Join((byte)0xFD, status, new byte[11]);
        }

        private static byte[] Error(int number, byte errorClass, string format, params object[] args)
        {
            string message = string.Format(format, args);
            return Join((byte)0xAA, (ushort)(14 + 2 * message.Length), number, new byte[] { 1, errorClass }, (ushort)message.Length, message, new byte[6], Done(2));
        }

        /// <summary>
        /// The parts' bytes in order: strings in UTF-16LE, numbers little-endian.
        /// </summary>
        private static byte[] Join(params object[] parts)
        {
            MemoryStream joined = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(joined);
            foreach (object part in parts)
            {
                if (part is string text) writer.Write(Encoding.Unicode.GetBytes(text));
                else if (part is byte[] bytes) writer.Write(bytes);
                else if (part is byte value) writer.Write(value);
                else if (part is ushort number) writer.Write(number);
                else writer.Write((int)part);
            }
            return joined.ToArray();
        }

        private class SqlError : Exception
        {
            public readonly int Number;

            public SqlError(int number, string format, params object[] args) : base(string.Format(format, args))
            {
                Number = number;
            }
        }

        /// <summary>
        /// Runs an sp_executesql request whose values are all nvarchar; the first error ends it.
        /// </summary>
        private byte[] Execute(BinaryReader reader)
        {
            // ALL_HEADERS, whose length counts itself, then FF FF 0A 00 (sp_executesql) and two option bytes.
            reader.ReadBytes(reader.ReadInt32() + 2);
            Dictionary<string, string> parameters = NameMap<string>();
            string text = null;
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                string name = Encoding.Unicode.GetString(reader.ReadBytes(2 * reader.ReadByte()));
                // Status, type 0xE7 (nvarchar), maximum length and collation, then the value.
                reader.ReadBytes(9);
                parameters[name] = Encoding.Unicode.GetString(reader.ReadBytes(reader.ReadUInt16()));
                text = text ?? parameters[name];
            }
            // Names and values become #0, #1, ... so that only keywords and punctuation are left.
            List<string> names = new List<string>();
            text = Regex.Replace(text, @"\[((?:[^\]]|\]\])*)\]|'((?:[^']|'')*)'|@\w+", match =>
            {
                names.Add(match.Groups[1].Success ? match.Groups[1].Value.Replace("]]", "]") : match.Groups[2].Success ? match.Groups[2].Value.Replace("''", "'") : parameters[match.Value]);
                return " #" + (names.Count - 1) + " ";
            });
            text = Regex.Replace(Regex.Replace(text, @"[,=]", " $0 "), @"\s+", " ").Trim();
            try
            {
                lock (databases)
                {
                    // Only nvarchar parameters are read, and statements are found by splitting at
                    // USE, ALTER, BACKUP and RESTORE rather than by parsing T-SQL as SQL Server
                    // does.
                    foreach (string statement in Regex.Split(text, @" (?=(?:USE|ALTER|BACKUP|RESTORE)\b)", RegexOptions.IgnoreCase))
                    {
                        Run(statement, names);
                    }
                }
                return Done(0);
            }
            catch (SqlError error)
            {
                return Error(error.Number, 16, error.Message);
            }
        }

        private void Run(string statement, List<string> names)
        {
            Match match = null;
            Func<string, bool> matches = pattern => (match = Regex.Match(statement, "^" + pattern + "$", RegexOptions.IgnoreCase)).Success;
            Func<string, string> resolve = token => token.StartsWith("#") ? names[int.Parse(token.Substring(1))] : token;
            Func<string, string> value = group => resolve(match.Groups[group].Value);
            Func<int, string, Dictionary<string, string>> database = (number, format) =>
            {
                string name = value("name");
                if (!databases.ContainsKey(name)) throw new SqlError(number, format, name);
                return databases[name];
            };
            if (matches(@"USE (?<name>\S+)"))
            {
                // Unlike SQL Server's USE, this only checks that the database exists (error 911 if
                // not); it never changes which database the connection works in.
                database(911, Missing);
            }
            else if (matches(@"ALTER DATABASE (?<name>\S+) SET ((?<restricted>RESTRICTED_USER WITH ROLLBACK IMMEDIATE)|MULTI_USER)"))
            {
                database(5011, "User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.");
                // RESTRICTED_USER only adds the name to Restricted and MULTI_USER removes it;
                // unlike SQL Server, no connection is rolled back or refused, and RESTORE never
                // checks the set.
                if (match.Groups["restricted"].Success) Restricted.Add(value("name"));
                else Restricted.Remove(value("name"));
            }
            else if (matches(@"BACKUP DATABASE (?<name>\S+) TO DISK = (?<path>\S+) WITH STATS , INIT , SKIP"))
            {
                // INIT: the file holds this one backup: the database's name, then a line a file: its logical name, path and bytes.
                using (StreamWriter writer = new StreamWriter(OpenDevice(value("path"), FileMode.Create)))
                {
                    // The backup file is plain text rather than SQL Server's backup media format,
                    // and STATS sends no progress messages, which SQL Server would.
                    writer.WriteLine(value("name"));
                    foreach (KeyValuePair<string, string> file in database(911, Missing))
                    {
                        writer.WriteLine(file.Key + "\t" + file.Value + "\t" + Convert.ToBase64String(File.Exists(file.Value) ? File.ReadAllBytes(file.Value) : new byte[0]));
                    }
                }
            }
            else if (matches(@"RESTORE DATABASE (?<name>\S+) FROM DISK = (?<path>\S+) WITH RECOVERY(?<replace> , REPLACE)?( , MOVE (?<logical>\S+) TO (?<move>\S+))*"))
            {
                string name = value("name");
                string[] lines;
                using (StreamReader reader = new StreamReader(OpenDevice(value("path"), FileMode.Open)))
                {
                    lines = reader.ReadToEnd().Trim().Split('\n');
                }
                Dictionary<string, string[]> files = NameMap<string[]>();
                for (int i = 1; i < lines.Length; i++)
                {
                    string[] file = lines[i].Split('\t');
                    files[file[0]] = file;
                }
                if (!match.Groups["replace"].Success && databases.ContainsKey(name) && !string.Equals(lines[0], name, StringComparison.OrdinalIgnoreCase))
                {
                    throw new SqlError(3154, "The backup set holds a backup of a database other than the existing '{0}' database.", name);
                }
                for (int i = 0; i < match.Groups["logical"].Captures.Count; i++)
                {
                    string logical = resolve(match.Groups["logical"].Captures[i].Value);
                    if (!files.ContainsKey(logical)) throw new SqlError(3234, "Logical file '{0}' is not part of database '{1}'. Use RESTORE FILELISTONLY to list the logical file names.", logical, name);
                    files[logical][1] = resolve(match.Groups["move"].Captures[i].Value);
                }
                databases[name] = NameMap<string>();
                foreach (string[] file in files.Values)
                {
                    // Files are overwritten at once, with no check for other connections to the
                    // database, which SQL Server makes before it restores.
                    File.WriteAllBytes(file[1], Convert.FromBase64String(file[2]));
                    databases[name][file[0]] = file[1];
                }
            }
            else
            {
                // Any other statement, including ones SQL Server would accept, fails with error
                // 102 naming its first word.
                throw new SqlError(102, "Incorrect syntax near '{0}'.", statement.Split(' ')[0]);
            }
        }

        private static Stream OpenDevice(string path, FileMode mode)
        {
            try
            {
                return new FileStream(path, mode);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new SqlError(3201, "Cannot open backup device '{0}'. Operating system error ({1}).", path, e.Message);
            }
        }
    }
}
