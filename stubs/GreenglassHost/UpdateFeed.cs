// Stand-in for the update web server: a small HTTP server on this machine that serves the files of
// a feed folder (UpdateTargets.xml and the update images) by the last segment of the address asked
// for. The plug-in reaches it as its HTTP proxy (http_proxy); without a feed folder it serves a feed
// that offers nothing, so there is never a newer version.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace GreenglassHost
{
    internal sealed class UpdateFeed
    {
        private const string EmptyFeed = "<?xml version=\"1.0\" encoding=\"utf-8\"?><UpdateTargets />";
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly string _folder;

        public UpdateFeed(string folder)
        {
            _folder = folder;
            _listener.Start();
            new Thread(Serve) { IsBackground = true, Name = "Update feed" }.Start();
        }

        public string ProxyAddress
        {
            get { return "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        private void Serve()
        {
            while (true)
            {
                var client = _listener.AcceptTcpClient();
                new Thread(() => Answer(client)) { IsBackground = true }.Start();
            }
        }

        private void Answer(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var reader = new StreamReader(stream, Encoding.ASCII);
                var request = reader.ReadLine();
                while (!string.IsNullOrEmpty(reader.ReadLine()))
                {
                }
                if (request == null)
                    return;
                var target = new Uri(request.Split(' ')[1], UriKind.RelativeOrAbsolute);
                var path = target.IsAbsoluteUri ? target.AbsolutePath : target.OriginalString.Split('?')[0];
                var name = path.Substring(path.LastIndexOf('/') + 1);
                Program.Print("[feed] GET " + name);

                byte[] body = null;
                if (_folder != null && File.Exists(Path.Combine(_folder, name)))
                    body = File.ReadAllBytes(Path.Combine(_folder, name));
                else if (_folder == null && name == "UpdateTargets.xml")
                    body = Encoding.UTF8.GetBytes(EmptyFeed);

                var status = body == null ? "404 Not Found" : "200 OK";
                body = body ?? new byte[0];
                var header = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Length: " + body.Length + "\r\nContent-Type: application/octet-stream\r\nConnection: close\r\n\r\n");
                stream.Write(header, 0, header.Length);
                stream.Write(body, 0, body.Length);
            }
        }
    }
}
