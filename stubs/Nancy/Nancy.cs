// Stand-in for Nancy 1.x and Nancy.Hosting.Self, which no registry here serves: only the members
// that TelbeTra's bootstrapper, host and modules call, serving HTTP with the framework's
// HttpListener.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;

namespace Nancy
{
    /// <summary>
    /// Imitates Nancy's self-hosting on HttpListener. Start runs the application's bootstrapper
    /// once, then a background thread hands each request to the thread pool. There, each module
    /// type is instantiated in turn until one of its GET or PUT route patterns fits the path. The
    /// route's result (a string, Negotiator or Response) is buffered and written. A throw becomes a
    /// 500, and no match a 404.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        InternalServerError = 500
    }

    public static class StaticConfiguration
    {
        /// <summary>
        /// Off by default, so a failing route answers 500 with an empty body unless the
        /// application turns the traces on.
        /// </summary>
        public static bool DisableErrorTraces { get; set; } = true;
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; }
        public Action<Stream> Contents { get; set; } = s => { };
    }

    /// <summary>
    /// Query here is a NameValueCollection, unlike Nancy's Request, whose Query is a dynamic
    /// dictionary.
    /// </summary>
    public class Request
    {
        /// <summary>
        /// The query string; the indexer gives null for a name that is absent.
        /// </summary>
        public NameValueCollection Query { get; set; }
    }

    public class ResponseFormatter
    {
        public Response AsText(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            return new Response
            {
                ContentType = "text/plain; charset=utf-8",
                Contents = s => s.Write(bytes, 0, bytes.Length)
            };
        }
    }

    /// <summary>
    /// Routes of one HTTP method, set through the indexers; a path may hold {name} segments.
    /// </summary>
    public class RouteBuilder
    {
        internal readonly Dictionary<string, Func<dynamic, dynamic>> Routes = new Dictionary<string, Func<dynamic, dynamic>>();
        private readonly string _modulePath;

        internal RouteBuilder(string modulePath)
        {
            _modulePath = modulePath;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set { Routes[_modulePath + path] = value; }
        }

        public Func<dynamic, dynamic> this[string name, string path]
        {
            // This stub drops the route name and keeps only the path, whereas Nancy stores the
            // name with the route.
            set { this[path] = value; }
        }
    }

    public abstract class NancyModule
    {
        protected NancyModule() : this("")
        {
        }

        protected NancyModule(string modulePath)
        {
            var prefix = modulePath.Trim('/');
            prefix = prefix.Length == 0 ? "" : "/" + prefix;
            Get = new RouteBuilder(prefix);
            Put = new RouteBuilder(prefix);
        }

        public RouteBuilder Get { get; }
        public RouteBuilder Put { get; }
        public Request Request { get; internal set; }
        public ResponseFormatter Response { get; } = new ResponseFormatter();
        public Negotiator Negotiate => new Negotiator();

        internal RouteBuilder Routes(string method)
        {
            switch (method)
            {
                case "GET":
                    return Get;
                case "PUT":
                    return Put;
                default:
                    return null;
            }
        }
    }

    public class DefaultNancyBootstrapper
    {
        internal void Initialise()
        {
            ApplicationStartup(new TinyIoCContainer(), new Pipelines());
        }

        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
    }

    internal class Pipelines : IPipelines
    {
    }
}

namespace Nancy.TinyIoc
{
    public class TinyIoCContainer
    {
    }
}

namespace Nancy.Responses.Negotiation
{
    public class Negotiator
    {
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }
    }
}

namespace Nancy.Hosting.Self
{
    public class HostConfiguration
    {
        /// <summary>
        /// On by default: a localhost address is then served at the wildcard host +, which
        /// listens on every network interface.
        /// </summary>
        public bool RewriteLocalhost { get; set; } = true;
    }

    /// <summary>
    /// Serves the modules of the loaded assemblies at the given URI's host and port, making one
    /// module for each request, after the application's bootstrapper has started once.
    /// </summary>
    public class NancyHost
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Type> _modules;
        private readonly Type _bootstrapper;

        public NancyHost(HostConfiguration configuration, Uri baseUri)
        {
            var rewrite = configuration.RewriteLocalhost && baseUri.Host == "localhost";
            _listener.Prefixes.Add(rewrite ? baseUri.Scheme + "://+:" + baseUri.Port + "/" : baseUri.GetLeftPart(UriPartial.Authority) + "/");
            var types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(NancyModule).Assembly || a.GetReferencedAssemblies().Any(n => n.Name == "Nancy"))
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract)
                .ToList();
            _modules = types.Where(t => t.IsSubclassOf(typeof(NancyModule))).ToList();
            _bootstrapper = types.FirstOrDefault(t => t.IsSubclassOf(typeof(DefaultNancyBootstrapper))) ?? typeof(DefaultNancyBootstrapper);
        }

        public void Start()
        {
            ((DefaultNancyBootstrapper) Activator.CreateInstance(_bootstrapper)).Initialise();
            _listener.Start();
            new Thread(Listen) {IsBackground = true}.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends a pending GetContext.
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            object result;
            try
            {
                result = Dispatch(context.Request);
            }
            catch (Exception e)
            {
                var error = StaticConfiguration.DisableErrorTraces ? new Response() : new ResponseFormatter().AsText(e.ToString());
                error.StatusCode = HttpStatusCode.InternalServerError;
                result = error;
            }
            try
            {
                Write(result, context.Response);
            }
            catch (Exception)
            {
                // The client has gone, or the listener has answered the request itself.
            }
        }

        private object Dispatch(HttpListenerRequest request)
        {
            var segments = request.Url.AbsolutePath.TrimEnd('/').Split('/');
            foreach (var moduleType in _modules)
            {
                var module = (NancyModule) Activator.CreateInstance(moduleType);
                var routes = module.Routes(request.HttpMethod);
                if (routes == null)
                {
                    continue;
                }
                foreach (var route in routes.Routes)
                {
                    var parameters = Match(route.Key.TrimEnd('/').Split('/'), segments);
                    if (parameters != null)
                    {
                        module.Request = new Request {Query = request.QueryString};
                        return route.Value(parameters);
                    }
                }
            }
            return new Response {StatusCode = HttpStatusCode.NotFound};
        }

        /// <summary>
        /// The route's parameters when the path fits its pattern, ignoring case; null otherwise.
        /// </summary>
        private static ExpandoObject Match(string[] pattern, string[] segments)
        {
            if (pattern.Length != segments.Length)
            {
                return null;
            }
            var parameters = new ExpandoObject();
            for (var i = 0; i < pattern.Length; i++)
            {
                var segment = Uri.UnescapeDataString(segments[i]);
                if (pattern[i].StartsWith("{") && pattern[i].EndsWith("}"))
                {
                    ((IDictionary<string, object>) parameters)[pattern[i].Trim('{', '}')] = segment;
                }
                else if (!string.Equals(pattern[i], segment, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return parameters;
        }

        private static void Write(object result, HttpListenerResponse response)
        {
            // A Negotiator yields only its status code and an empty body in this stub, whereas
            // Nancy's negotiator also picks a response body through content negotiation.
            var negotiator = result as Negotiator;
            var text = result as string;
            var nancyResponse = negotiator != null ? new Response {StatusCode = negotiator.StatusCode}
                : text != null ? new ResponseFormatter().AsText(text)
                : (Response) result;
            response.StatusCode = (int) nancyResponse.StatusCode;
            if (nancyResponse.ContentType != null)
            {
                response.ContentType = nancyResponse.ContentType;
            }
            using (var body = new MemoryStream())
            {
                nancyResponse.Contents(body);
                response.ContentLength64 = body.Length;
                body.WriteTo(response.OutputStream);
            }
            response.Close();
        }
    }
}
