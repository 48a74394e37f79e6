/*
 * Shared base for OAuth2 flows: subclasses send the authorization and token requests, and the base
 * turns a raw token-endpoint reply into one JObject, lists its JSON paths and takes out
 * access_token. FindAccessToken wraps content that is not an object (empty, a JSON array or
 * anything else) under a single key, so every reply is handled as an object. It then calls
 * GetAllPathsOfResponse, which walks nested objects and arrays through GetAllPathsOfToken.
 * IsServiceRunning decides whether the caller gets only the token text or the whole formatted
 * reply.
 */
using MitaVel;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace KSClientDAO.OAuth2
{
    public abstract class OAuth2Base
    {
        public int WebAPI_ID { get; set; }
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public string Description { get; set; }
        public string GrantType { get; set; }
        public string ClientID { get; set; }
        public string Scope { get; set; }
        public string ClientAuthentication { get; set; }
        protected bool IsServiceRunning { get; set; }

        public abstract string GetAuthorizationCode(string state = null);

        public abstract string GetAccessToken(string code);

        #region "Methods"

        /// <summary>
        /// Returns the indented JSON of the reply, or only the access token when IsServiceRunning
        /// is true and a top-level access_token exists; AccessToken is set as a side effect.
        /// Content that starts with '{' but is not valid JSON makes JObject.Parse throw. Content
        /// with leading whitespace matches neither '{' nor '[' and is kept as html_response text.
        /// </summary>
        public virtual string FindAccessToken(string content, string errorMessage)
        {
            JObject obj;
            if (string.IsNullOrEmpty(content))
                obj = new JObject(new JProperty("error_response", errorMessage));
            else if (content.StartsWith("{"))
                obj = JObject.Parse(content);
            else if (content.StartsWith("["))
                obj = new JObject(new JProperty("elements", JArray.Parse(content)));
            else
                obj = new JObject(new JProperty("html_response", content));

            string response = obj.ToString();
            List<KSEntity> tokens = GetAllPathsOfResponse(response);
            // Only a top-level key matches exactly: {"access_token":"x"} yields the path
            // access_token, while {"data":{"access_token":"x"}} yields data.access_token and is
            // not found.
            if (tokens.Find(x => x.Text == $"access_token") != null)
            {
                // The value is read straight from the parsed object to keep it whole, without
                // padding or line break.
                AccessToken = obj["access_token"].ToString();

                if (IsServiceRunning)
                    response = AccessToken;
                else
                    response = obj.ToString();
            }

            return response;
        }

        /// <summary>
        /// For each top-level value this adds the paths of all properties below it, or the value's
        /// own path when there are none. For {"a":{"b":1},"c":2} the result is a.b then c, and the
        /// key a is not listed by itself. An array of plain values yields only its own path, such
        /// as elements.
        /// </summary>
        public virtual List<KSEntity> GetAllPathsOfResponse(string response)
        {
            List<KSEntity> kSTokens = new List<KSEntity>();
            try
            {
                JObject jsonResponse = JObject.Parse(response);
                IEnumerable<JToken> jTokens = jsonResponse.SelectTokens("*");

                foreach (var token in jTokens)
                {
                    List<string> paths = new List<string>();
                    KSEntity kSToken = new KSEntity();
                    paths = GetAllPathsOfToken(token);
                    if (paths.Count > 0)
                    {
                        foreach (string path in paths)
                        {
                            KSEntity kSEntity = new KSEntity();
                            kSEntity.Text = path;
                            kSTokens.Add(kSEntity);
                        }
                    }
                    else
                    {
                        kSToken.Text = token.Path;
                        kSTokens.Add(kSToken);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return kSTokens;
        }
        #endregion

        /// <summary>
        /// Selects tokens by the JSONPath in filterPath. With forUI the result is a string of
        /// "path: value" lines, each ended by CRLF. Otherwise it is a List&lt;ColumnDefinition&gt;
        /// with the token text as Name and its path as Alias, so callers must cast the object to
        /// the matching type.
        /// </summary>
        public virtual object ParseWebApiResponse(string resp, string filterPath, bool forUI)
        {
            string response = string.Empty;
            List<ColumnDefinition> columns = new List<ColumnDefinition>();

            try
            {
                //Parse response
                JObject jsonResponse = JObject.Parse(resp);
                IEnumerable<JToken> showColumns = jsonResponse.SelectTokens(filterPath);

                if (forUI)
                    foreach (JToken token in showColumns)
                    {
                        response += $"{token.Path}: {token?.ToString()}\r\n";
                    }
                else
                    foreach (JToken token in showColumns)
                    {
                        response += $"{token.Path}: {token?.ToString()}\r\n";
                        ColumnDefinition col = new ColumnDefinition();
                        col.Name = $"{token?.ToString() ?? ""}";
                        col.Alias = token.Path;
                        columns.Add(col);
                    }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return forUI ? (object)response : (object)columns;
        }

        /// <summary>
        /// Each property of an object adds its own path and then the paths below its value. Array
        /// elements add nothing themselves, only their descendants' paths, such as elements[0].id.
        /// A primitive or an empty container returns an empty list.
        /// </summary>
        private static List<string> GetAllPathsOfToken(JToken token)
        {
            List<string> jTokens = new List<string>();
            try
            {
                if (token.Type == JTokenType.Object)
                    foreach (JProperty child in token.Children<JProperty>())
                    {
                        jTokens.Add(child.Path);
                        jTokens.AddRange(GetAllPathsOfToken(child.Value));
                    }
                else if (token.Type == JTokenType.Array)
                    foreach (var child in token.Children())
                    {
                        jTokens.AddRange(GetAllPathsOfToken(child));
                    }
            }
            catch (Exception ex)
            {
                throw ex;
            }
            return jTokens;
        }
    }
}
