// Stand-in for the maker's licence server: a loopback HTTP listener that answers every request with a
// refusal (an invalid key, no token). It holds no key material and never issues a licence.
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace LicenceServer
{
    public sealed class Refuser : IDisposable
    {
        public const string Refusal = "Licensing is not available in this build; key refused.";

        private static readonly byte[] Answer = Encoding.UTF8.GetBytes(
            "{\"Token\":null,\"ErrorMessage\":\"" + Refusal + "\",\"InvalidKey\":true}");

        private readonly HttpListener _listener = new HttpListener();

        /// <summary>
        /// Starts listening on http://127.0.0.1:port/; port 0 takes a free one.
        /// </summary>
        public Refuser(int port = 0)
        {
            if (port == 0)
            {
                var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Address = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Address);
            _listener.Start();
            Task.Run(Serve);
        }

        public string Address { get; }

        private async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                Console.WriteLine($"{DateTime.Now:T} refused {context.Request.Url.PathAndQuery}");
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = Answer.Length;
                await context.Response.OutputStream.WriteAsync(Answer, 0, Answer.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();

        public static void Main(string[] args)
        {
            using var refuser = new Refuser(args.Length > 0 ? int.Parse(args[0]) : 8765);
            Console.WriteLine($"Licence server stand-in refusing every request at {refuser.Address}");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }
    }
}
