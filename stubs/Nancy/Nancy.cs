// Stand-in for Nancy, the web framework, which no registry here serves. Only what SPAMainModule and the
// stand-in services call: modules with GET routes (sync and async, with {captures}), Request.Query, and a
// bootstrapper that finds the modules and answers a request. Nancy.Hosting.Self serves it over HTTP.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy
{
    public class Request
    {
        public dynamic Query { get; set; }
    }

    public class DynamicDictionaryValue
    {
        private readonly string value;

        public DynamicDictionaryValue(string value)
        {
            this.value = value;
        }

        public static implicit operator string(DynamicDictionaryValue v)
        {
            return v.value;
        }

        public static implicit operator long(DynamicDictionaryValue v)
        {
            return Convert.ToInt64(v.value);
        }
    }

    public class DynamicDictionary : DynamicObject
    {
        private readonly Dictionary<string, string> values;

        public DynamicDictionary(Dictionary<string, string> values)
        {
            this.values = values;
        }

        private DynamicDictionaryValue Get(string name)
        {
            string value;
            values.TryGetValue(name, out value);
            return new DynamicDictionaryValue(value);
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = Get(binder.Name);
            return true;
        }

        public override bool TryGetIndex(GetIndexBinder binder, object[] indexes, out object result)
        {
            result = Get((string)indexes[0]);
            return true;
        }
    }

    public class RouteBuilder
    {
        private readonly string method;
        private readonly NancyModule module;

        public RouteBuilder(string method, NancyModule module)
        {
            this.method = method;
            this.module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set { this[path, false] = (parameters, token) => Task.FromResult<object>(value(parameters)); }
        }

        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
        {
            set { module.routes.Add(Tuple.Create(method, (module.modulePath.TrimEnd('/') + path).Trim('/').Split('/'), value)); }
        }
    }

    public abstract class NancyModule
    {
        internal readonly string modulePath;
        internal readonly List<Tuple<string, string[], Func<dynamic, CancellationToken, Task<dynamic>>>> routes = new List<Tuple<string, string[], Func<dynamic, CancellationToken, Task<dynamic>>>>();

        protected NancyModule(string modulePath)
        {
            this.modulePath = modulePath;
            Get = new RouteBuilder("GET", this);
        }

        public RouteBuilder Get { get; private set; }

        public Request Request { get; set; }
    }

    public class DefaultNancyBootstrapper
    {
        private readonly List<Type> modules = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetReferencedAssemblies().Any(n => n.Name == "Nancy"))
            .SelectMany(a => a.GetTypes())
            .Where(t => t.IsSubclassOf(typeof(NancyModule)) && !t.IsAbstract).ToList();

        // Answers one request, with a new module as Nancy makes one for each: the status code and the body.
        public async Task<Tuple<int, string>> Handle(string method, string rawUrl)
        {
            string[] url = rawUrl.Split(new[] { '?' }, 2);
            string[] path = url[0].Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in (url.Length > 1 ? url[1] : "").Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            foreach (Type type in modules)
            {
                NancyModule module = (NancyModule)Activator.CreateInstance(type);
                // The first route that matches wins, in module and registration order, whereas
                // Nancy scores candidate routes and prefers the most specific, such as a literal
                // segment over a capture.
                foreach (var route in module.routes)
                {
                    Dictionary<string, string> captures = new Dictionary<string, string>();
                    bool match = route.Item1 == method && route.Item2.Length == path.Length;
                    for (int i = 0; match && i < path.Length; i++)
                    {
                        // Any segment starting with a brace is captured under its whole inner
                        // text, so a constrained or optional segment such as {id:int} is stored
                        // under the name id:int and is never checked, unlike in Nancy.
                        if (route.Item2[i].StartsWith("{"))
                            captures[route.Item2[i].Trim('{', '}')] = path[i];
                        else
                            match = string.Equals(route.Item2[i], path[i], StringComparison.OrdinalIgnoreCase);
                    }
                    if (!match)
                        continue;
                    module.Request = new Request { Query = new DynamicDictionary(query) };
                    try
                    {
                        object body = await route.Item3(new DynamicDictionary(captures), CancellationToken.None);
                        // Every result is sent with status 200 as its ToString text, unlike Nancy,
                        // which treats a returned int or HttpStatusCode as the status itself.
                        return Tuple.Create(200, body.ToString());
                    }
                    catch (Exception e)
                    {
                        return Tuple.Create(500, e.ToString());
                    }
                }
            }
            return Tuple.Create(404, "Not Found");
        }
    }
}
