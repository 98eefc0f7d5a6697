// Stand-in for the BACnet gateway device, not a rebuild of it: it answers only the HTTP queries and
// the FTP upload that the upgrade steps send, from the values it is started with.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs
{
    public class Device : IDisposable
    {
        public int resets = 0;

        string version;
        string manufacturer;
        string password;
        string folder;

        HttpListener http = new HttpListener();
        TcpListener ftp;

        /// <summary>
        /// Listens at address on HTTP port 80 and FTP port 21 until Dispose.
        /// </summary>
        public Device(string address, string version, string manufacturer, string password, string folder)
        {
            this.version = version;
            this.manufacturer = manufacturer;
            this.password = password;
            this.folder = folder;

            http.Prefixes.Add("http://" + address + ":80/");
            http.Start();
            ftp = new TcpListener(IPAddress.Parse(address), 21);
            ftp.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            ftp.Start();

            new Thread(ServeHttp) { IsBackground = true }.Start();
            new Thread(ServeFtp) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            http.Stop();
            ftp.Stop();
        }

        void ServeHttp()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = http.GetContext();
                    string x = context.Request.QueryString["x"];
                    string z = context.Request.QueryString["z"];
                    string answer = null;

                    if (context.Request.Url.AbsolutePath == "/" && x == "FCC352014100010001" && z == "88")
                        answer = version;
                    else if (context.Request.Url.AbsolutePath == "/" && x == "FCC352010C00010001" && z == "88")
                        answer = manufacturer;
                    else if (context.Request.Url.AbsolutePath == "/" && x == "F6C35101DA000100011A0000" && z != null)
                    {
                        Interlocked.Increment(ref resets);
                        Console.WriteLine("reset");
                        answer = "reset";
                    }

                    if (answer == null)
                        context.Response.StatusCode = 404;
                    else
                    {
                        byte[] body = Encoding.ASCII.GetBytes(answer + "\n");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    context.Response.Close();
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener.
            }
        }

        void ServeFtp()
        {
            try
            {
                while (true)
                {
                    using (TcpClient client = ftp.AcceptTcpClient())
                        ServeFtpSession(client.GetStream());
                }
            }
            catch (Exception)
            {
                // Dispose stopped the listener.
            }
        }

        /// <summary>
        /// Just the commands that FtpWebRequest sends for an upload: login, passive mode, binary
        /// type and STOR into the folder.
        /// </summary>
        void ServeFtpSession(NetworkStream stream)
        {
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            StreamWriter writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            string user = null;
            bool loggedIn = false;
            TcpListener passive = null;

            writer.WriteLine("220 device ready");
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                int space = line.IndexOf(' ');
                string command = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant();
                string argument = space < 0 ? "" : line.Substring(space + 1);

                if (command == "USER")
                {
                    user = argument;
                    writer.WriteLine("331 password required");
                }
                else if (command == "PASS")
                {
                    loggedIn = user == "ADMIN" && argument == password;
                    writer.WriteLine(loggedIn ? "230 logged in" : "530 login incorrect");
                }
                else if (command == "QUIT")
                {
                    writer.WriteLine("221 bye");
                    break;
                }
                else if (!loggedIn)
                    writer.WriteLine("530 not logged in");
                else if (command == "PWD")
                    writer.WriteLine("257 \"/\"");
                else if (command == "TYPE")
                    writer.WriteLine("200 type set");
                else if (command == "PASV")
                {
                    IPEndPoint local = (IPEndPoint)ftp.LocalEndpoint;
                    passive = new TcpListener(local.Address, 0);
                    passive.Start();
                    int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                    writer.WriteLine("227 entering passive mode (" + local.Address.ToString().Replace('.', ',') + "," + (port >> 8) + "," + (port & 0xff) + ")");
                }
                else if (command == "STOR" && passive != null)
                {
                    writer.WriteLine("150 opening data connection");
                    using (TcpClient data = passive.AcceptTcpClient())
                    using (FileStream file = File.Create(Path.Combine(folder, Path.GetFileName(argument))))
                        data.GetStream().CopyTo(file);
                    passive.Stop();
                    passive = null;
                    writer.WriteLine("226 transfer complete");
                }
                else
                    writer.WriteLine("502 not implemented");
            }

            if (passive != null)
                passive.Stop();
        }

        /// <summary>
        /// Device.exe version manufacturer password folder [address]
        /// </summary>
        static void Main(string[] args)
        {
            using (Device device = new Device(args.Length > 4 ? args[4] : "127.0.0.1", args[0], args[1], args[2], args[3]))
            {
                Console.WriteLine("device stand-in listening, Enter stops it");
                Console.ReadLine();
            }
        }
    }
}
