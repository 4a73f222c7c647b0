// Stand-in for SQL Server, so that the library's database jobs run where no SQL Server does. It
// listens on 127.0.0.1 and speaks just enough of the TDS protocol (Microsoft's MS-TDS
// specification) for System.Data.SqlClient: an unencrypted login checked against the login and
// password on its command line, and the two statements that Model.Empresas sends, answered from
// the rows of a data file. Usage: SqlServer.exe PORT LOGIN PASSWORD DATAFILE (port 0 takes a free
// one); it prints "listening on 127.0.0.1:PORT" once ready. Each line of the data file is
// "CNPJ;NAME;LOGO FILE", the logo file named relative to the data file; an empty one is a NULL logo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        private const string SelectEmpresa = "SELECT EMP_CNPJ, EMP_NOME FROM TB_EMP_EMPRESA WHERE EMP_CNPJ = @EMP_CNPJ";
        private const string ExecLogomarca = "EXEC dbo.SP_EMP_LOGOMARCA @EMP_CNPJ, 'L'";

        // SQL_Latin1_General_CP1_CI_AS: code page 1252.
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly Encoding Varchar = Encoding.GetEncoding(1252);

        private static string login;
        private static string password;
        private static List<string[]> rows;

        public static void Main(string[] args)
        {
            login = args[1];
            password = args[2];
            string folder = Path.GetDirectoryName(Path.GetFullPath(args[3]));
            rows = File.ReadAllLines(args[3]).Where(line => line.Trim() != "")
                .Select(line => line.Split(';'))
                .Select(row => new[] { row[0], row[1], row[2] == "" ? "" : Path.Combine(folder, row[2]) }).ToList();

            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TcpClient client)
        {
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                int packetSize = 4096;
                bool loggedIn = false;
                try
                {
                    byte type;
                    byte[] message;
                    while ((message = ReadMessage(stream, out type)) != null)
                    {
                        Writer answer = new Writer();
                        // Only pre-login, login and, after a successful login, RPC messages get an
                        // answer; a SQL batch gets error 50000 here, where SQL Server would run
                        // it.
                        if (type == 18)
                            PreLogin(answer);
                        else if (type == 16)
                            loggedIn = Login(message, answer, ref packetSize);
                        else if (type == 3 && loggedIn)
                            Rpc(message, answer);
                        else
                            Error(answer, 50000, 16, "Only the statements of Model.Empresas are answered here.", 0xFD);
                        Send(stream, answer.ToArray(), packetSize);
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        /// <summary>
        /// Joins the packets of one message; null when the client has gone.
        /// </summary>
        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header = new byte[8];
            type = 0;
            do
            {
                if (!ReadFully(stream, header, 8))
                    return null;
                type = header[0];
                byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(stream, body, body.Length))
                    return null;
                message.Write(body, 0, body.Length);
            }
            while ((header[1] & 0x01) == 0);
            return message.ToArray();
        }

        private static bool ReadFully(Stream stream, byte[] buffer, int count)
        {
            for (int read = 0, n; read < count; read += n)
                if ((n = stream.Read(buffer, read, count - read)) <= 0)
                    return false;
            return true;
        }

        /// <summary>
        /// Sends a tabular result in packets of the negotiated size, the last marked end of message.
        /// </summary>
        private static void Send(Stream stream, byte[] data, int packetSize)
        {
            int offset = 0;
            byte id = 1;
            do
            {
                int length = Math.Min(packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] header = { 4, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id++, 0 };
                stream.Write(header, 0, 8);
                stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        /// <summary>
        /// The answer says encryption is not supported, so the login travels in clear, whereas SQL
        /// Server offers TLS and encrypts at least the login.
        /// </summary>
        private static void PreLogin(Writer answer)
        {
            // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP) and INSTOPT, then their data.
            answer.Bytes(0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 2, 0, 23, 0, 1, 0xFF);
            answer.Bytes(16, 0, 0, 0, 0, 0, 2, 0);
        }

        /// <summary>
        /// Only the user name and password are checked. The database that LOGIN7 asks for is
        /// ignored and master is always reported, and the requested packet size is taken as it is,
        /// without the bounds SQL Server applies.
        /// </summary>
        private static bool Login(byte[] login7, Writer answer, ref int packetSize)
        {
            int requested = BitConverter.ToInt32(login7, 8);
            string user = LoginText(login7, 40, false);
            if (user != login || LoginText(login7, 44, true) != password)
            {
                Error(answer, 18456, 14, "Login failed for user '" + user + "'.", 0xFD);
                return false;
            }
            packetSize = requested > 0 ? requested : packetSize;

            Writer token = new Writer();
            token.Bytes(1).BVarchar("SELVANOR").BVarchar("master");
            answer.Bytes(0xE3).UShort(token.Length).Bytes(token.ToArray());
            token = new Writer();
            token.Bytes(7, 5).Bytes(Collation).Bytes(0);
            answer.Bytes(0xE3).UShort(token.Length).Bytes(token.ToArray());
            token = new Writer();
            token.Bytes(4).BVarchar(packetSize.ToString()).BVarchar("4096");
            answer.Bytes(0xE3).UShort(token.Length).Bytes(token.ToArray());
            token = new Writer();
            token.Bytes(1, 0x74, 0x00, 0x00, 0x04).BVarchar("SQL Server stand-in").Bytes(16, 0, 0, 0);
            answer.Bytes(0xAD).UShort(token.Length).Bytes(token.ToArray());
            Done(answer, 0xFD, 0, 0);
            return true;
        }

        /// <summary>
        /// A UTF-16 field of LOGIN7 from its offset and length at position; the password comes
        /// with each byte's halves swapped and XORed with 0xA5, which is undone here.
        /// </summary>
        private static string LoginText(byte[] login7, int position, bool scrambled)
        {
            int offset = BitConverter.ToUInt16(login7, position);
            byte[] text = new byte[BitConverter.ToUInt16(login7, position + 2) * 2];
            Array.Copy(login7, offset, text, 0, text.Length);
            if (scrambled)
                for (int i = 0; i < text.Length; i++)
                {
                    int b = text[i] ^ 0xA5;
                    text[i] = (byte)((b << 4 | b >> 4) & 0xFF);
                }
            return Encoding.Unicode.GetString(text);
        }

        /// <summary>
        /// Answers an sp_executesql call of one of the two known statements, with @EMP_CNPJ.
        /// </summary>
        private static void Rpc(byte[] rpc, Writer answer)
        {
            // Only sp_executesql is read, and only nvarchar and varchar parameters. A statement
            // matches only if its trimmed text equals one of the two constants, so any other text
            // gets error 2812, whereas SQL Server would parse and run it.
            Reader reader = new Reader(rpc);
            reader.Skip(BitConverter.ToInt32(rpc, 0));
            bool executeSql = reader.UShort() == 0xFFFF && reader.UShort() == 10;
            reader.Skip(2);
            Dictionary<string, string> parameters = new Dictionary<string, string>();
            while (executeSql && reader.More)
            {
                string name = reader.BVarchar();
                reader.Skip(1);
                parameters[parameters.Count == 0 ? "@stmt" : name] = reader.Value();
            }
            string statement;
            string cnpj;
            if (!parameters.TryGetValue("@stmt", out statement) || !parameters.TryGetValue("@EMP_CNPJ", out cnpj))
                statement = cnpj = null;
            List<string[]> found = rows.Where(row => row[0] == cnpj).ToList();

            if (statement != null && statement.Trim() == SelectEmpresa)
            {
                answer.Bytes(0x81).UShort(2);
                VarcharColumn(answer, "EMP_CNPJ");
                VarcharColumn(answer, "EMP_NOME");
                foreach (string[] row in found)
                {
                    answer.Bytes(0xD1);
                    foreach (string value in row.Take(2))
                        answer.UShort(Varchar.GetByteCount(value)).Bytes(Varchar.GetBytes(value));
                }
            }
            else if (statement != null && statement.Trim() == ExecLogomarca)
            {
                answer.Bytes(0x81).UShort(1).Int(0).UShort(1).Bytes(0xA5).UShort(0xFFFF).BVarchar("EMP_LOGOTIPO");
                foreach (string[] row in found)
                {
                    byte[] logo = row[2] == "" ? null : File.ReadAllBytes(row[2]);
                    if (logo == null)
                        answer.Bytes(0xD1).Long(-1);
                    else
                        answer.Bytes(0xD1).Long(logo.Length).Int(logo.Length).Bytes(logo).Int(0);
                }
            }
            else
            {
                Error(answer, 2812, 16, "The stand-in answers only the statements of Model.Empresas.", 0xFE);
                return;
            }
            Done(answer, 0xFF, 0x0011, found.Count);
            answer.Bytes(0x79).Int(0);
            Done(answer, 0xFE, 0, 0);
        }

        private static void VarcharColumn(Writer answer, string name)
        {
            answer.Int(0).UShort(1).Bytes(0xA7).UShort(8000).Bytes(Collation).BVarchar(name);
        }

        private static void Error(Writer answer, int number, byte severity, string text, byte done)
        {
            Writer token = new Writer();
            token.Int(number).Bytes(1, severity).UShort(text.Length).Bytes(Encoding.Unicode.GetBytes(text))
                .BVarchar("SqlServer").BVarchar("").Int(1);
            answer.Bytes(0xAA).UShort(token.Length).Bytes(token.ToArray());
            Done(answer, done, 0x0002, 0);
        }

        private static void Done(Writer answer, byte token, int status, long count)
        {
            answer.Bytes(token).UShort(status).UShort(0).Long(count);
        }

        private class Writer
        {
            private readonly MemoryStream data = new MemoryStream();

            public int Length { get { return (int)data.Length; } }

            public Writer Bytes(params byte[] bytes)
            {
                data.Write(bytes, 0, bytes.Length);
                return this;
            }

            public Writer UShort(int value) { return Bytes(BitConverter.GetBytes((ushort)value)); }

            public Writer Int(int value) { return Bytes(BitConverter.GetBytes(value)); }

            public Writer Long(long value) { return Bytes(BitConverter.GetBytes(value)); }

            public Writer BVarchar(string text)
            {
                return Bytes((byte)text.Length).Bytes(Encoding.Unicode.GetBytes(text));
            }

            public byte[] ToArray() { return data.ToArray(); }
        }

        private class Reader
        {
            private readonly byte[] data;
            private int position;

            public Reader(byte[] data) { this.data = data; }

            public bool More { get { return position < data.Length; } }

            public void Skip(int count) { position += count; }

            public int UShort()
            {
                position += 2;
                return BitConverter.ToUInt16(data, position - 2);
            }

            public string BVarchar()
            {
                int length = data[position++] * 2;
                position += length;
                return Encoding.Unicode.GetString(data, position - length, length);
            }

            /// <summary>
            /// A parameter's type and value: only nvarchar and varchar of up to 8000 bytes are read,
            /// and anything else ends the parameters.
            /// </summary>
            public string Value()
            {
                byte type = data[position++];
                if (type != 0xE7 && type != 0xA7)
                {
                    position = data.Length;
                    return null;
                }
                Skip(7);
                int length = UShort();
                if (length == 0xFFFF)
                    return null;
                Skip(length);
                return (type == 0xE7 ? Encoding.Unicode : Varchar).GetString(data, position - length, length);
            }
        }
    }
}
