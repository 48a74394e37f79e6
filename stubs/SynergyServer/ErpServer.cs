// Stand-in for the ERP (Exact Synergy) server: its entity services over HTTP, as the proxies of
// stubs/WelraBex.ServiceReferences call them (one JSON POST per call, see Wire.cs there), at the
// paths WelraBex appends to a server definition's URL. An unknown path answers 404 (the proxies
// then fail as with no endpoint), refused credentials 401, a refused call 500 with its fault.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using WelraBex.StandIn;

namespace SynergyServer
{
    public sealed class ErpServer : IDisposable
    {
        /// <summary>The services by path: the operations each answers and, for a typed service, its entity.</summary>
        private static readonly Dictionary<string, Tuple<string[], string>> Services = new Dictionary<string, Tuple<string[], string>>(StringComparer.OrdinalIgnoreCase)
        {
            { "/services/exact.entities.svc", Tuple.Create(new[] { "RetrieveSet" }, (string)null) },
            { "/services/exact.entity.svc", Tuple.Create(new[] { "Create", "Retrieve" }, (string)null) },
            { "/services/exact.metadata.svc", Tuple.Create(new[] { "Retrieve" }, (string)null) },
            { "/services/exact.entity.requestfield.svc", Tuple.Create(new[] { "RetrieveSet" }, "RequestField") },
            { "/services/exact.entity.requesttype.svc", Tuple.Create(new[] { "RetrieveSet" }, "RequestType") },
            { "/services/exact.entity.documenttype.svc", Tuple.Create(new[] { "RetrieveSet" }, "DocumentType") },
            { "/services/exact.entity.binary.svc", Tuple.Create(new[] { "Create" }, "Binary") },
        };

        private readonly HttpListener _listener = new HttpListener();
        private Thread _thread;

        public ErpServer(string dataFile)
        {
            Store = new ErpStore(dataFile ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "erp-data.json"));
        }

        public ErpStore Store { get; private set; }

        /// <summary>Where each call is reported (path, operation, answer); none when null.</summary>
        public TextWriter Log { get; set; }

        /// <summary>Listens on 127.0.0.1 at the port and returns the URL a server definition names.</summary>
        public string Start(int port)
        {
            string url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(url);
            _listener.Start();
            _thread = new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = _listener.GetContext(); }
                    catch (Exception) { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(context));
                }
            }) { IsBackground = true };
            _thread.Start();
            return url;
        }

        public void Dispose()
        {
            if (_listener.IsListening) _listener.Stop();
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            string operation = null;
            int status;
            var answer = new WireResponse();
            try
            {
                Tuple<string[], string> service;
                if (!Services.TryGetValue(path, out service) || context.Request.HttpMethod != "POST")
                    status = 404;
                else if (!SignedIn(context.Request))
                {
                    status = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"Synergy\"");
                }
                else
                {
                    WireRequest request;
                    using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                        request = JsonConvert.DeserializeObject<WireRequest>(reader.ReadToEnd(), WireJson.Settings);
                    operation = request.Operation;
                    if (!service.Item1.Contains(operation))
                        throw new ErpFault("The service " + path + " has no operation '" + operation + "'.");
                    Answer(request, service.Item2, answer);
                    status = 200;
                }
            }
            catch (ErpFault fault)
            {
                answer.Fault = fault.Message;
                status = 500;
            }
            catch (Exception ex)
            {
                answer.Fault = ex.GetType().Name + ": " + ex.Message;
                status = 500;
            }
            if (Log != null) Log.WriteLine("{0} {1} {2} -> {3}{4}", DateTime.Now.ToString("s"), path, operation, status, answer.Fault == null ? "" : " " + answer.Fault);
            byte[] body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer, WireJson.Settings));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private bool SignedIn(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            string user = null, password = null;
            if (header != null && header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6).Trim()));
                int colon = pair.IndexOf(':');
                user = colon < 0 ? pair : pair.Substring(0, colon);
                password = colon < 0 ? string.Empty : pair.Substring(colon + 1);
            }
            return Store.Accepts(user, password);
        }

        private void Answer(WireRequest request, string serviceEntity, WireResponse answer)
        {
            switch (request.Operation)
            {
                case "RetrieveSet":
                    string entity = Store.EntityName(serviceEntity ?? request.Criteria.EntityName);
                    answer.Entities = Store.RetrieveSet(entity, request.Criteria).Select(r => ToWire(entity, r)).ToList();
                    break;
                case "Create":
                    entity = Store.EntityName(serviceEntity ?? request.Entity.EntityName);
                    answer.Entity = ToWire(entity, Store.Create(entity, FromWire(request.Entity)));
                    break;
                case "Retrieve":
                    if (request.Entity == null)
                        answer.Entity = new WireEntity { EntityName = Store.EntityName(request.Name), Properties = new List<WireProperty>() };
                    else
                        answer.Entity = ToWire(request.Entity.EntityName, Store.Retrieve(request.Entity.EntityName, FromWire(request.Entity)));
                    break;
            }
        }

        private static Dictionary<string, object> FromWire(WireEntity entity)
        {
            var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (WireProperty property in entity.Properties ?? new List<WireProperty>())
                properties[property.Name] = WireValue.ToObject(property.Value);
            return properties;
        }

        private static WireEntity ToWire(string entity, Dictionary<string, object> record)
        {
            return new WireEntity { EntityName = entity, Properties = record.Select(p => new WireProperty { Name = p.Key, Value = WireValue.From(p.Value) }).ToList() };
        }
    }
}
