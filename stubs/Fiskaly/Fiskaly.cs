// Stand-in for the KassenSichV service's client SDK: only the members that src/Demo.cs calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Fiskaly.Client;
using Fiskaly.Client.Models;
using Fiskaly.Errors;

namespace Fiskaly
{
    public class FiskalyHttpClient
    {
        static readonly HttpClient http = new HttpClient();
        readonly string baseUrl;
        readonly AuthenticationHeaderValue credentials;
        ClientConfiguration configuration;

        public FiskalyHttpClient(string apiKey, string apiSecret, string baseUrl)
        {
            this.baseUrl = baseUrl;
            credentials = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(apiKey + ":" + apiSecret)));
        }

        public void ConfigureClient(ClientConfiguration configuration) => this.configuration = configuration;

        // Sends the request synchronously; an answer other than 2xx is logged where so configured, then thrown.
        public FiskalyHttpResponse Request(string method, string path, byte[] body, Dictionary<string, string> headers, Dictionary<string, object> query)
        {
            string url = baseUrl + path;
            if (query != null)
                url += "?" + string.Join("&", query.Select(q => q.Key + "=" + Uri.EscapeDataString(q.Value.ToString())));
            var request = new HttpRequestMessage(new HttpMethod(method), url);
            request.Headers.Authorization = credentials;
            if (body != null)
                request.Content = new ByteArrayContent(body);
            foreach (var header in headers ?? new Dictionary<string, string>())
                if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    request.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
            using var response = http.Send(request);
            var stream = new MemoryStream();
            response.Content.ReadAsStream().CopyTo(stream);
            byte[] answer = stream.ToArray();
            if (response.IsSuccessStatusCode)
                return new FiskalyHttpResponse { Body = answer };
            string message = (int)response.StatusCode + " " + Encoding.UTF8.GetString(answer);
            if (configuration?.DebugLevel == DebugLevel.ERRORS_ONLY && configuration.DebugFile != null)
                File.AppendAllText(configuration.DebugFile, $"{DateTime.UtcNow:o} {method} {path}: {message}{Environment.NewLine}");
            throw new FiskalyHttpError(message);
        }
    }
}

namespace Fiskaly.Client
{
    public enum DebugLevel { ERRORS_ONLY }

    public class ClientConfiguration
    {
        public DebugLevel DebugLevel { get; set; }
        public string DebugFile { get; set; }
    }
}

namespace Fiskaly.Client.Models
{
    public class FiskalyHttpResponse
    {
        public byte[] Body { get; set; }
    }
}

namespace Fiskaly.Errors
{
    public class FiskalyHttpError : Exception
    {
        public FiskalyHttpError(string message) : base(message) { }
    }
}
