// Stand-in for the third-party web server that the app embeds as HttpServer.dll, written from the
// calls that HTTPManager makes, over System.Net.Sockets.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HttpServer
{
    /// <summary>
    /// Accepts connections and raises RequestReceived for each request, with the connection's
    /// client context as sender.
    /// </summary>
    public class HttpListener
    {
        TcpListener _listener;

        HttpListener(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
        }

        public event EventHandler<RequestEventArgs> RequestReceived;

        /// <summary>
        /// The bound port; with port 0 the system picks it at Start.
        /// </summary>
        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static HttpListener Create(IPAddress address, int port)
        {
            return new HttpListener(address, port);
        }

        public void Start(int backlog)
        {
            _listener.Start(backlog);
            Thread acceptThread = new Thread(AcceptConnections);
            acceptThread.IsBackground = true;
            acceptThread.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        void AcceptConnections()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    ThreadPool.QueueUserWorkItem(delegate { HandleConnection(client); });
                }
            }
            catch (SocketException)
            {
                // Stop closes the socket, which ends the accept loop.
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void HandleConnection(TcpClient client)
        {
            HttpClientContext context = new HttpClientContext(client);
            try
            {
                HttpRequest request = context.ReadRequest();
                EventHandler<RequestEventArgs> handler = RequestReceived;
                if (request != null && handler != null)
                    handler(context, new RequestEventArgs(request));
            }
            catch (Exception)
            {
                // A broken connection or request only ends that connection.
            }
            finally
            {
                context.Close();
            }
        }
    }
}
