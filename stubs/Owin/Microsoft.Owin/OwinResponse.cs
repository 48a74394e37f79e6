// Stands in for Katana's Microsoft.Owin.OwinResponse: the ASP.NET response seen through OWIN's names,
// with the "on sending headers" callbacks that run once, just before the status and headers are sent.
using System;
using System.Collections.Generic;
using System.Text;
using System.Web;

namespace Microsoft.Owin
{
    public class OwinResponse : IOwinResponse
    {
        private readonly HttpResponseBase _response;
        private List<KeyValuePair<Action<object>, object>> _sendingHeaders = new List<KeyValuePair<Action<object>, object>>();

        public OwinResponse(HttpResponseBase response)
        {
            if (response == null) throw new ArgumentNullException("response");
            _response = response;
        }

        internal HttpResponseBase HttpResponse { get { return _response; } }

        public int StatusCode
        {
            get { return _response.StatusCode; }
            set { _response.StatusCode = value; }
        }

        public string ReasonPhrase
        {
            get { return _response.StatusDescription; }
            set { _response.StatusDescription = value; }
        }

        public string ContentType
        {
            get { return _response.ContentType; }
            set { _response.ContentType = value; }
        }

        public void OnSendingHeaders(Action<object> callback, object state)
        {
            if (callback == null) throw new ArgumentNullException("callback");
            if (_sendingHeaders == null) throw new InvalidOperationException("The headers have already been sent.");
            _sendingHeaders.Add(new KeyValuePair<Action<object>, object>(callback, state));
        }

        /// <summary>Runs the registered callbacks, last registered first; only the first call does anything.</summary>
        internal void FireSendingHeaders()
        {
            var callbacks = _sendingHeaders;
            _sendingHeaders = null;
            if (callbacks == null) return;
            for (int i = callbacks.Count - 1; i >= 0; i--)
                callbacks[i].Key(callbacks[i].Value);
        }

        internal void AddHeader(string name, string value)
        {
            _response.AppendHeader(name, value);
        }

        /// <summary>Sends the headers (after the callbacks) and <paramref name="text"/> as UTF-8.</summary>
        internal void WriteFinal(string text)
        {
            FireSendingHeaders();
            byte[] bytes = new UTF8Encoding(false).GetBytes(text);
            if (bytes.Length > 0) // Mono's response stream refuses an empty write
                _response.OutputStream.Write(bytes, 0, bytes.Length);
        }
    }
}
