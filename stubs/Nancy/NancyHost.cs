// Stand-in for Nancy.Hosting.Self: serves the NancyModule routes with System.Net.HttpListener.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;

namespace Nancy.Hosting.Self
{
    /// <summary>
    /// Imitates Nancy's self-host with System.Net.HttpListener: the constructor finds the module
    /// types and the bootstrapper, and runs the bootstrapper's startup once. Each request is
    /// buffered, dispatched on a thread-pool thread and written out in full.
    /// </summary>
    public class UrlReservations
    {
        /// <summary>Kept for the caller; Mono's HttpListener needs no URL reservation.</summary>
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();

        /// <summary>When set, a localhost address listens on every address of the machine.</summary>
        public bool RewriteLocalhost { get; set; } = true;
    }

    /// <summary>
    /// Listens on the given addresses from Start() until Stop(). The bootstrapper and the modules
    /// are found in the loaded assemblies; each request gets a fresh module.
    /// </summary>
    public class NancyHost
    {
        private readonly HostConfiguration m_configuration;
        private readonly Uri[] m_baseUris;
        private readonly List<Type> m_moduleTypes;
        private readonly Pipelines m_pipelines = new Pipelines();
        private HttpListener m_listener;

        public NancyHost(HostConfiguration configuration, params Uri[] baseUris)
        {
            m_configuration = configuration;
            m_baseUris = baseUris;

            var types = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes).Where(t => !t.IsAbstract).ToList();
            m_moduleTypes = types.Where(t => typeof(NancyModule).IsAssignableFrom(t)).ToList();
            var bootstrapperType = types.FirstOrDefault(t => t.IsSubclassOf(typeof(DefaultNancyBootstrapper))) ?? typeof(DefaultNancyBootstrapper);
            ((DefaultNancyBootstrapper)Activator.CreateInstance(bootstrapperType)).Initialise(new TinyIoCContainer(), m_pipelines);
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        public void Start()
        {
            m_listener = new HttpListener();
            foreach (var uri in m_baseUris)
            {
                var host = m_configuration.RewriteLocalhost && uri.IsLoopback && uri.Host == "localhost" ? "+" : uri.Host;
                m_listener.Prefixes.Add(uri.Scheme + "://" + host + ":" + uri.Port + uri.AbsolutePath.TrimEnd('/') + "/");
            }

            m_listener.Start();
            var listener = m_listener;
            new Thread(() => Listen(listener)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener?.Close();
            m_listener = null;
        }

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = listener.GetContext();
                    ThreadPool.QueueUserWorkItem(state => Handle(context));
                }
                catch (Exception)
                {
                    // The listener was stopped.
                }
            }
        }

        private void Handle(HttpListenerContext listenerContext)
        {
            var body = new MemoryStream();
            listenerContext.Request.InputStream.CopyTo(body);
            var context = new NancyContext
            {
                Request = new Request
                {
                    Method = listenerContext.Request.HttpMethod,
                    Url = listenerContext.Request.Url,
                    UserHostAddress = listenerContext.Request.RemoteEndPoint?.Address.ToString(),
                    Headers = new RequestHeaders(listenerContext.Request.Headers),
                    Body = body
                }
            };

            try
            {
                context.Response = Dispatch(context);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                context.Response = new Response { StatusCode = HttpStatusCode.InternalServerError };
            }

            m_pipelines.AfterRequest?.Invoke(context);
            Write(context.Response, listenerContext.Response);
        }

        /// <summary>
        /// The first route that matches wins, taken in module discovery order, with a module's
        /// greedy patterns tried after its others. Nancy instead scores the routes of every module
        /// and picks the most specific one.
        /// </summary>
        private Response Dispatch(NancyContext context)
        {
            var path = context.Request.Url.AbsolutePath;
            foreach (var moduleType in m_moduleTypes)
            {
                var module = (NancyModule)Activator.CreateInstance(moduleType);
                var routes = module.Routes.Where(r => r.Method == context.Request.Method).OrderBy(r => r.IsGreedy);
                foreach (var route in routes)
                {
                    var parameters = route.Match(path);
                    if (parameters == null)
                    {
                        continue;
                    }

                    module.Request = context.Request;
                    var response = module.Before?.Invoke(context);
                    return response ?? (Response)route.Action(parameters);
                }
            }

            return new Response { StatusCode = HttpStatusCode.NotFound };
        }

        private static void Write(Response response, HttpListenerResponse listenerResponse)
        {
            try
            {
                var body = new MemoryStream();
                response.Contents(body);
                listenerResponse.StatusCode = (int)response.StatusCode;
                listenerResponse.ContentType = response.ContentType;
                foreach (var header in response.Headers)
                {
                    listenerResponse.Headers[header.Key] = header.Value;
                }

                listenerResponse.ContentLength64 = body.Length;
                listenerResponse.OutputStream.Write(body.GetBuffer(), 0, (int)body.Length);
                listenerResponse.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                listenerResponse.Abort();
            }
        }
    }
}
