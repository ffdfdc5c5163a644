// Stand-in for Nancy: the module, request, response and bootstrapper members TelneDex calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Newtonsoft.Json;

namespace Nancy
{
    /// <summary>The HTTP status codes that TelneDex answers with.</summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        Unauthorized = 401,
        Forbidden = 403,
        NotFound = 404,
        InternalServerError = 500
    }

    /// <summary>The request headers; names ignore case and a missing header has no values.</summary>
    public class RequestHeaders
    {
        private readonly System.Collections.Specialized.NameValueCollection m_headers;

        internal RequestHeaders(System.Collections.Specialized.NameValueCollection headers)
        {
            m_headers = headers;
        }

        public IEnumerable<string> this[string name]
        {
            get { return m_headers.GetValues(name) ?? Enumerable.Empty<string>(); }
        }
    }

    /// <summary>A request as the module sees it.</summary>
    public class Request
    {
        public string Method { get; internal set; }

        public Uri Url { get; internal set; }

        public string UserHostAddress { get; internal set; }

        public RequestHeaders Headers { get; internal set; }

        public Stream Body { get; internal set; }
    }

    /// <summary>A response: status, content type, headers and a writer for the body.</summary>
    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        public string ContentType { get; set; } = "text/html";

        public Action<Stream> Contents { get; set; } = stream => { };

        public IDictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();

        public Response WithHeader(string header, string value)
        {
            Headers[header] = value;
            return this;
        }
    }

    /// <summary>Makes responses for a module.</summary>
    public class ResponseFormatter
    {
        public Response AsJson<TModel>(TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(model));
            return new Response
            {
                StatusCode = statusCode,
                ContentType = "application/json; charset=utf-8",
                Contents = stream => stream.Write(body, 0, body.Length)
            };
        }
    }

    /// <summary>One request and the response made for it.</summary>
    public class NancyContext
    {
        public Request Request { get; internal set; }

        public Response Response { get; set; }
    }

    /// <summary>
    /// Holds the routes that a subclass registers in its constructor. A fresh module serves each
    /// request: Before runs first, and a response it returns ends the request.
    /// </summary>
    public abstract class NancyModule
    {
        internal readonly List<Route> Routes = new List<Route>();

        public Func<NancyContext, Response> Before { get; set; }

        public Request Request { get; internal set; }

        public ResponseFormatter Response { get; } = new ResponseFormatter();

        public void Get(string path, Func<dynamic, object> action)
        {
            Routes.Add(new Route("GET", path, action));
        }

        public void Put(string path, Func<dynamic, object> action)
        {
            Routes.Add(new Route("PUT", path, action));
        }

        public void Post(string path, Func<dynamic, object> action)
        {
            Routes.Add(new Route("POST", path, action));
        }
    }

    /// <summary>
    /// A method and path pattern: literal text, {name} capturing within a segment and a greedy
    /// {name*}; matching ignores case.
    /// </summary>
    internal class Route
    {
        internal readonly string Method;
        internal readonly bool IsGreedy;
        internal readonly Func<dynamic, object> Action;
        private readonly Regex m_pattern;

        internal Route(string method, string path, Func<dynamic, object> action)
        {
            Method = method;
            Action = action;
            IsGreedy = path.Contains("*}");
            var pattern = Regex.Replace(Regex.Escape(path), @"\\\{(\w+)((?:\\\*)?)}",
                m => "(?<" + m.Groups[1].Value + ">" + (m.Groups[2].Length > 0 ? ".*" : "[^/]+") + ")");
            m_pattern = new Regex("^" + pattern + "$", RegexOptions.IgnoreCase);
        }

        /// <summary>The captured parameters when the path matches, else null.</summary>
        internal IDictionary<string, object> Match(string path)
        {
            var match = m_pattern.Match(path);
            if (!match.Success)
            {
                return null;
            }

            IDictionary<string, object> parameters = new System.Dynamic.ExpandoObject();
            foreach (var name in m_pattern.GetGroupNames().Where(n => !char.IsDigit(n[0])))
            {
                parameters[name] = Uri.UnescapeDataString(match.Groups[name].Value);
            }

            return parameters;
        }
    }

    /// <summary>The bootstrapper that the host finds and starts once.</summary>
    public class DefaultNancyBootstrapper
    {
        protected virtual void ApplicationStartup(TinyIoCContainer container, IPipelines pipelines)
        {
        }

        internal void Initialise(TinyIoCContainer container, IPipelines pipelines)
        {
            ApplicationStartup(container, pipelines);
        }
    }
}

namespace Nancy.Bootstrapper
{
    /// <summary>The application-wide hooks.</summary>
    public interface IPipelines
    {
        Action<NancyContext> AfterRequest { get; set; }
    }

    internal class Pipelines : IPipelines
    {
        public Action<NancyContext> AfterRequest { get; set; }
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>The container handed to the bootstrapper; TelneDex registers nothing in it.</summary>
    public class TinyIoCContainer
    {
    }
}

namespace Nancy.Extensions
{
    public static class StreamExtensions
    {
        /// <summary>Reads the whole stream from its start as UTF-8 text.</summary>
        public static string AsString(this Stream stream)
        {
            stream.Position = 0;
            var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true);
            return reader.ReadToEnd();
        }
    }
}
