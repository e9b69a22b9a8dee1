// Stand-in for the third-party web server that the app embeds as HttpServer.dll: a request, its
// query string and the response that answers it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace HttpServer
{
    public class RequestEventArgs : EventArgs
    {
        internal RequestEventArgs(HttpRequest request)
        {
            Request = request;
        }

        public HttpRequest Request { get; private set; }
    }

    public class HttpRequest
    {
        internal HttpRequest(Uri uri)
        {
            Uri = uri;
            QueryString = new HttpInput(uri.Query);
        }

        public Uri Uri { get; private set; }
        public HttpInput QueryString { get; private set; }

        public HttpResponse CreateResponse(IHttpClientContext context)
        {
            return new HttpResponse((HttpClientContext)context);
        }
    }

    /// <summary>
    /// The URL-decoded query parameters; a missing name gives an item whose Value is null.
    /// </summary>
    public class HttpInput
    {
        Dictionary<string, string> _values = new Dictionary<string, string>();

        internal HttpInput(string query)
        {
            foreach (string pair in query.TrimStart('?').Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(new char[] { '=' }, 2);
                _values[Decode(parts[0])] = parts.Length > 1 ? Decode(parts[1]) : "";
            }
        }

        public HttpInputItem this[string name]
        {
            get
            {
                string value;
                _values.TryGetValue(name, out value);
                return new HttpInputItem(value);
            }
        }

        static string Decode(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }

    public class HttpInputItem
    {
        internal HttpInputItem(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }

    public class HttpResponse
    {
        HttpClientContext _context;
        MemoryStream _body = new MemoryStream();

        internal HttpResponse(HttpClientContext context)
        {
            _context = context;
        }

        public Stream Body
        {
            get { return _body; }
        }

        /// <summary>
        /// Writes a 200 with the body written so far.
        /// </summary>
        public void Send()
        {
            _context.Write("HTTP/1.1", HttpStatusCode.OK, "OK", _body.ToArray());
        }
    }
}
