using System;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace ObviRio
{
    internal static class Http
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>
        /// Posts body to url and returns the reply body. A cancelled token throws
        /// OperationCanceledException; a failed request or a non-success status throws.
        /// </summary>
        public static string Post(string url, string body, CancellationToken cancellationToken, string contentType, string accept, Action<string> log)
        {
            log("Http.Post: " + url + " : " + body);
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(body, Encoding.UTF8, contentType) };
            request.Headers.Accept.ParseAdd(accept);
            using (var response = Client.SendAsync(request, cancellationToken).GetAwaiter().GetResult())
            {
                var reply = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                log("Http.Post: " + (int)response.StatusCode + " : " + reply);
                response.EnsureSuccessStatusCode();
                return reply;
            }
        }
    }
}
