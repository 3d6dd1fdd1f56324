// Stand-in for the maker's ACL framework, written from its callers: a request as System.Net.HttpListener
// received it, and the response a handler gives back.
using System.Collections.Specialized;
using System.Net;
using System.Web;

namespace ACL.Net
{
    public class HttpRequest
    {
        private readonly HttpListenerRequest Request;
        private readonly string Query;
        private NameValueCollection? ParsedParameters;

        public HttpRequest(HttpListenerRequest request)
        {
            Request = request;
            RootPath = request.Url!.AbsolutePath;
            Query = request.Url.Query;
            RemoteIP = request.RemoteEndPoint.Address.ToString();
            if (request.HasEntityBody)
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                ContentText = reader.ReadToEnd();
            }
        }

        public string RootPath { get; }
        public string? ContentText { get; }
        public string RemoteIP { get; }
        // set by a proxy in front of the server
        public string? RealIP => GetHeaderVal("X-Real-IP:");

        public NameValueCollection Parameters => ParsedParameters ??= HttpUtility.ParseQueryString(Query);

        public string? this[string name] => Parameters[name];

        /// <summary>
        /// The name is passed with its colon, as in "X-Api-Key:".
        /// </summary>
        public string? GetHeaderVal(string name)
        {
            return Request.Headers[name.TrimEnd(':')];
        }
    }

    public class HttpResponse
    {
        public HttpResponse()
        {
        }

        public HttpResponse(string content)
        {
            Content = content;
        }

        public string? Content { get; }
        // a whole status line, such as "HTTP/1.1 200 OK\r\n"
        public string Status { get; set; } = "HTTP/1.1 200 OK\r\n";
        public string ContentType { get; set; } = "text/plain";
    }
}
