// Stand-in for Microsoft SQL Server, which no package registry serves: a small TDS 7.4 server on loopback
// that answers only the statements of Telerik.SqlServerQueries, from the facts in a data file (server.txt).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class SqlServer
    {
        private static readonly byte[] Collation = { 9, 4, 0xD0, 0, 0x34 };

        // A pattern of each statement and the fact it asks for: $n is read from the statement,
        // @value is its parameter's value, @login and @database come from the connection.
        private static readonly string[][] Questions =
        {
            new[] { @"master\.sys\.databases", "database;@value" },
            new[] { @"\(NULL, '(\w+)'\)\s+WHERE\s+permission_name = '(.*)'", "permission;@login;$1;$2" },
            new[] { @"fn_helpcollations", "collation;@value" },
            new[] { @"sdb2\.\[name\] = '(.*)'", "dbrole;@database;$1;@value" },
            new[] { @"sp2\.name = '(.*)'", "serverrole;$1;@value" },
            new[] { @"FROM \[(.*)\]\.\[dbo\]\.\[Version\]", "version;$1" }
        };

        private readonly string[][] facts;

        public SqlServer(string path)
        {
            facts = File.ReadLines(path).Where(line => line.Length > 0 && line[0] != '#').Select(line => line.Split(';')).ToArray();
        }

        public static void Main(string[] args)
        {
            Console.WriteLine("Listening on port " + new SqlServer(args[0]).Start(int.Parse(args[1])));
            Thread.Sleep(Timeout.Infinite);
        }

        public int Start(int port)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client.GetStream())) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        private void Serve(NetworkStream stream)
        {
            string login = null;
            string database = null;
            try
            {
                while (true)
                {
                    byte[] header = new byte[8];
                    MemoryStream message = new MemoryStream();
                    do
                    {
                        stream.ReadExactly(header);
                        byte[] packet = new byte[(header[2] << 8 | header[3]) - 8];
                        stream.ReadExactly(packet);
                        message.Write(packet);
                    }
                    while ((header[1] & 1) == 0);
                    byte[] data = message.ToArray();
                    List<byte> reply = new List<byte>();
                    if (header[0] == 0x12)
                    {
                        // VERSION, and ENCRYPTION not supported: nothing is encrypted
                        reply.AddRange(new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2 });
                    }
                    else if (header[0] == 0x10)
                    {
                        // Any login is accepted here, and the password field of the login packet
                        // is never read or checked, unlike SQL Server, which rejects a login whose
                        // credentials don't match.
                        login = Text(data, BitConverter.ToUInt16(data, 40), 2 * BitConverter.ToUInt16(data, 42));
                        database = Text(data, BitConverter.ToUInt16(data, 68), 2 * BitConverter.ToUInt16(data, 70));
                        // An empty database name falls back to master here, whereas SQL Server
                        // uses the login's default database, which need not be master.
                        database = database == "" ? "master" : database;
                        // LOGINACK of TDS 7.4, ENVCHANGE of the collation, DONE
                        reply.AddRange(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 16, 0, 0, 0, 0xE3, 8, 0, 7, 5 });
                        reply.AddRange(Collation.Concat(new byte[] { 0, 0xFD }).Concat(new byte[12]));
                    }
                    else
                    {
                        List<string> values = new List<string>();
                        int at = BitConverter.ToInt32(data, 0);
                        if (header[0] == 0x01)
                        {
                            values.Add(Text(data, at, data.Length - at));
                        }
                        else
                        {
                            for (at += 6; at < data.Length; at += 2)
                            {
                                at += 2 * data[at] + 10;
                                int length = BitConverter.ToUInt16(data, at);
                                values.Add(length == 0xFFFF ? null : Text(data, at + 2, length));
                                at += length == 0xFFFF ? 0 : length;
                            }
                        }
                        reply.AddRange(Answer(values[0], values.ElementAtOrDefault(2), login, database));
                    }
                    stream.Write(new byte[] { 4, 1, (byte)((reply.Count + 8) >> 8), (byte)(reply.Count + 8), 0, 0, 1, 0 }.Concat(reply).ToArray());
                }
            }
            catch (Exception)
            {
                stream.Dispose();
            }
        }

        private List<byte> Answer(string statement, string value, string login, string database)
        {
            // A statement that matches no pattern makes First throw, and the catch in Serve just
            // closes the connection, whereas SQL Server would answer with an error message.
            string[] question = Questions.First(pair => Regex.IsMatch(statement, pair[0]));
            string[] key = Regex.Match(statement, question[0]).Result(question[1]).Replace("]]", "]").Split(';')
                .Select(part => part == "@value" ? value : part == "@login" ? login : part == "@database" ? database : part).ToArray();
            string[][] rows = facts.Where(fact => fact.Length >= key.Length && key.Zip(fact).All(pair => string.Equals(pair.First, pair.Second, StringComparison.OrdinalIgnoreCase))).ToArray();
            bool count = statement.Contains("COUNT(*)");
            bool version = !count && !statement.Contains("TOP 1 1");
            List<byte> tokens = new List<byte> { 0x81, 1, 0, 0, 0, 0, 0, 1, 0 };
            tokens.AddRange(version ? new byte[] { 0xE7, 0x40, 0x1F }.Concat(Collation) : new byte[] { 0x26, 4 });
            tokens.Add(0);
            bool row = count || rows.Length > 0;
            if (row)
            {
                byte[] cell = version ? Encoding.Unicode.GetBytes(rows[0][2]) : BitConverter.GetBytes(count ? rows.Length : 1);
                tokens.Add(0xD1);
                tokens.AddRange(version ? BitConverter.GetBytes((ushort)cell.Length) : new byte[] { 4 });
                tokens.AddRange(cell);
            }
            tokens.AddRange(new byte[] { 0xFD, 0x10, 0, 0xC1, 0, (byte)(row ? 1 : 0), 0, 0, 0, 0, 0, 0, 0 });
            return tokens;
        }

        private static string Text(byte[] data, int offset, int length)
        {
            return Encoding.Unicode.GetString(data, offset, length);
        }
    }
}
