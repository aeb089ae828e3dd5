/*
 * Sends GraphQL queries synchronously over HttpWebRequest and signs each one with an HMAC built
 * from the app key, target URL, POST method and exact body bytes. Query serializes the query and
 * variables into one JSON object, signs those bytes, adds any custom headers, writes the body and
 * returns the response text. Error statuses surface as a WebException, and the response body it
 * carries is returned as the string instead of being thrown.
 */
using EPiServer.Turnstile.Contracts.Hmac;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Dalnonix.Query.Base
{
    public class GraphQLClient
    {
        private readonly string _url;
        private readonly string _appKey;
        private readonly string _secretKey;
        private const string RequestMethod = "POST";

        public GraphQLClient(string url, string appKey, string secretKey)
        {
            _url = url;
            _appKey = appKey;
            _secretKey = secretKey;
        }

        public string Query(string query, object variables, Dictionary<string, string> customHeaders = null)
        {
            var json = JsonSerializer.Serialize(new
            {
                query = query,
                variables = variables
            });

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(_url);
            var encoding = new UTF8Encoding();
            // These exact bytes are both signed and sent, so changing the body after signing would
            // make the signature no longer match it.
            var body = encoding.GetBytes(json.Trim());

            httpWebRequest.Method = RequestMethod;
            httpWebRequest.ContentLength = body.Length;
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Headers.Add("Authorization", GetHMACHeader(body));
            if (customHeaders != null)
            {
                foreach (var headerItem in customHeaders)
                {
                    // Custom headers are added after Authorization. Headers.Add throws if given a
                    // restricted header such as Content-Type.
                    httpWebRequest.Headers.Add(headerItem.Key, headerItem.Value);
                }
            }

            using (var streamWriter = httpWebRequest.GetRequestStream())
            {
                streamWriter.Write(body, 0, body.Length);
            }

            try
            {
                using var httpResponse = (HttpWebResponse)httpWebRequest.GetResponse();
                using var responseStream = httpResponse.GetResponseStream();
                return new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
            }
            catch (WebException e) when (e.Response != null)
            {
                using var responseStream = e.Response.GetResponseStream();
                return new StreamReader(responseStream, encoding).ReadToEnd();
            }
        }

        private string GetHMACHeader(byte[] requestBody)
        {
            // The Base64 secret is decoded on every call, so an invalid secret throws
            // FormatException only when a query is sent.
            var factory = new DefaultHmacDeclarationFactory(new Sha256HmacAlgorithm(Convert.FromBase64String(_secretKey)));
            var message = GetHmacMessage(requestBody);
            var declaration = factory.Create(message);

            return $"epi-hmac {declaration}";
        }

        private HmacMessage GetHmacMessage(byte[] requestBody)
        {
            return new DefaultHmacMessageBuilder()
                .AddApplicationKey(_appKey)
                .AddTarget(_url)
                .AddMethod(RequestMethod)
                .AddBody(requestBody)
                .ToMessage();
        }
    }
}
