/*
 * Stand-in for the request-signing contracts library (no registry serves it). It does real
 * HMAC-SHA256 signing: a message of application key, method, target path and body hash is signed
 * with a timestamp and nonce, and the declaration "key:timestamp:nonce:signature" goes into the
 * Authorization header as "epi-hmac <declaration>". Only the members the project calls are here,
 * plus Sign, which the graph-service stand-in uses to check a declaration.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace EPiServer.Turnstile.Contracts.Hmac
{
    public interface IHmacAlgorithm
    {
        byte[] ComputeHash(byte[] data);
    }

    public class Sha256HmacAlgorithm : IHmacAlgorithm
    {
        private readonly byte[] _key;

        public Sha256HmacAlgorithm(byte[] key)
        {
            _key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public byte[] ComputeHash(byte[] data) => HMACSHA256.HashData(_key, data);
    }

    public class HmacMessage
    {
        public string ApplicationKey { get; set; }
        public string Target { get; set; }
        public string Method { get; set; }
        public byte[] Body { get; set; } = Array.Empty<byte>();
    }

    public class DefaultHmacMessageBuilder
    {
        private readonly HmacMessage _message = new HmacMessage();

        public DefaultHmacMessageBuilder AddApplicationKey(string key) { _message.ApplicationKey = key; return this; }

        /// <summary>An absolute URL is reduced to its path and query, so both ends sign the same target.</summary>
        public DefaultHmacMessageBuilder AddTarget(string target)
        {
            _message.Target = Uri.TryCreate(target, UriKind.Absolute, out var uri) && !uri.IsFile ? uri.PathAndQuery : target;
            return this;
        }

        public DefaultHmacMessageBuilder AddMethod(string method) { _message.Method = method.ToUpperInvariant(); return this; }

        public DefaultHmacMessageBuilder AddBody(byte[] body) { _message.Body = body ?? Array.Empty<byte>(); return this; }

        public HmacMessage ToMessage() => _message;
    }

    public class DefaultHmacDeclarationFactory
    {
        private readonly IHmacAlgorithm _algorithm;

        public DefaultHmacDeclarationFactory(IHmacAlgorithm algorithm)
        {
            _algorithm = algorithm;
        }

        public string Create(HmacMessage message)
        {
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var nonce = Guid.NewGuid().ToString("N");
            return $"{message.ApplicationKey}:{timestamp}:{nonce}:{Sign(message, timestamp, nonce)}";
        }

        public string Sign(HmacMessage message, long timestamp, string nonce)
        {
            var bodyHash = Convert.ToBase64String(SHA256.HashData(message.Body));
            var text = $"{message.ApplicationKey}\n{message.Method}\n{message.Target}\n{timestamp}\n{nonce}\n{bodyHash}";
            return Convert.ToBase64String(_algorithm.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    /// <summary>Signs each request it passes on and sets its Authorization header.</summary>
    public class HmacMessageHandler : DelegatingHandler
    {
        private readonly DefaultHmacDeclarationFactory _factory;
        private readonly string _applicationKey;

        public HmacMessageHandler(DefaultHmacDeclarationFactory factory, string applicationKey)
        {
            _factory = factory;
            _applicationKey = applicationKey;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = request.Content == null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync(cancellationToken);
            if (request.Content != null)
            {
                // The body was read to sign it, so it is sent again from the same bytes.
                var content = new ByteArrayContent(body);
                foreach (var header in request.Content.Headers)
                {
                    content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                request.Content = content;
            }

            var message = new DefaultHmacMessageBuilder()
                .AddApplicationKey(_applicationKey)
                .AddTarget(request.RequestUri.ToString())
                .AddMethod(request.Method.Method)
                .AddBody(body)
                .ToMessage();
            request.Headers.Remove("Authorization");
            request.Headers.TryAddWithoutValidation("Authorization", $"epi-hmac {_factory.Create(message)}");
            return await base.SendAsync(request, cancellationToken);
        }
    }
}
