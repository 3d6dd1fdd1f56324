// Stand-in for the maker's ACL framework, written from its callers: hands requests from
// System.Net.HttpListener to the handler registered for their path.
using System.Net;
using System.Text;
using ACL.Logging;
using ACL.Net;

namespace ACL.UI.Web
{
    public class HttpHandlerArgs
    {
        public HttpHandlerArgs(HttpRequest request)
        {
            Request = request;
        }

        public HttpRequest Request { get; }
        public HttpResponse? Response { get; set; }
    }

    public class WebServer : IDisposable
    {
        private readonly HttpListener Listener = new();
        private readonly Dictionary<string, Func<HttpHandlerArgs, bool>> Handlers = new();

        /// <summary>
        /// The prefix is an HttpListener prefix such as "http://localhost:8080/".
        /// </summary>
        public WebServer(string prefix)
        {
            Listener.Prefixes.Add(prefix);
        }

        public void AddHandler(string pathPrefix, Func<HttpHandlerArgs, bool> handler)
        {
            Handlers[pathPrefix] = handler;
        }

        public void Start()
        {
            Listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            Listener.Close();
        }

        private async Task Listen()
        {
            while (Listener.IsListening)
            {
                var context = await Listener.GetContextAsync();
                _ = Task.Run(() => Respond(context));
            }
        }

        private void Respond(HttpListenerContext context)
        {
            HttpResponse? response = null;
            try
            {
                var args = new HttpHandlerArgs(new HttpRequest(context.Request));
                var handler = Handlers.FirstOrDefault(h => args.Request.RootPath.StartsWith(h.Key)).Value;
                if (handler is not null && handler(args))
                {
                    response = args.Response;
                }
            }
            catch (Exception e)
            {
                Log.Error($"handler failed on {context.Request.Url}: {e}");
                response = new HttpResponse { Status = "HTTP/1.1 500 Internal Server Error\r\n" };
            }
            response ??= new HttpResponse { Status = "HTTP/1.1 404 Not Found\r\n" };

            var content = Encoding.UTF8.GetBytes(response.Content ?? "");
            context.Response.StatusCode = int.Parse(response.Status.Split(' ')[1]);
            context.Response.ContentType = response.ContentType;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content);
            context.Response.Close();
        }
    }
}
