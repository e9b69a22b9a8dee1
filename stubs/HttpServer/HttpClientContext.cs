// Stand-in for the third-party web server that the app embeds as HttpServer.dll: one client
// connection, which reads one request and writes its response.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace HttpServer
{
    public interface IHttpClientContext
    {
        void Respond(string httpVersion, HttpStatusCode statusCode, string reason, string body);
        void Close();
    }

    class HttpClientContext : IHttpClientContext
    {
        TcpClient _client;
        Stream _stream;

        public HttpClientContext(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        /// <summary>
        /// Reads the request line and headers; null when the client sent nothing.
        /// </summary>
        public HttpRequest ReadRequest()
        {
            StreamReader reader = new StreamReader(_stream, Encoding.ASCII);
            string requestLine = reader.ReadLine();
            if (string.IsNullOrEmpty(requestLine))
                return null;
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }
            // Only the path and query are read, so the host part is a placeholder.
            string[] parts = requestLine.Split(' ');
            return new HttpRequest(new Uri("http://localhost" + parts[1]));
        }

        public void Respond(string httpVersion, HttpStatusCode statusCode, string reason, string body)
        {
            Write(httpVersion, statusCode, reason, Encoding.UTF8.GetBytes(body));
        }

        public void Write(string httpVersion, HttpStatusCode statusCode, string reason, byte[] body)
        {
            string head = string.Format("{0} {1} {2}\r\nContent-Length: {3}\r\n\r\n", httpVersion, (int)statusCode, reason, body.Length);
            byte[] headBytes = Encoding.ASCII.GetBytes(head);
            _stream.Write(headBytes, 0, headBytes.Length);
            _stream.Write(body, 0, body.Length);
            _stream.Flush();
        }

        public void Close()
        {
            _client.Close();
        }
    }
}
