/*
 * Sends a form POST and returns the response body as a string, with cancellation. PostAsync runs
 * the blocking Post on the thread pool; Post builds the request, writes the ASCII body, then waits
 * for the response on a second task while polling the token. A failed HTTP status that still
 * carries a response is returned as its body instead of thrown.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;

namespace Exerciser_for_Hardware
{
  class Http
  {
    public static async Task<string> PostAsync(string url, string postData, CancellationToken cancellationToken, string contentType = "application/x-www-form-urlencoded")
    {
      // We use Task.Run so that the Post function can self cancel if the token is not checked during the thread.

      try
      {
        // A faulted response task makes Post throw an AggregateException from Wait or Result, and
        // that is what the catch below receives.
        return await Task.Run(() => Post(url, postData, cancellationToken, contentType), cancellationToken);
      }
      catch (AggregateException ae) // Consolidates the multiple exceptions into one
      {
        // Only the first flattened inner exception is examined; any others are dropped.
        var baseException = ae.Flatten().InnerExceptions[0];

        if (baseException is WebException webException)
        {
          if (webException.Response is HttpWebResponse response)
          {
            // For a WebException with an HTTP response, for example a 500 status, the server's
            // error body is returned as if the call had succeeded.
            return ReadStreamToEnd(response);
          }
          else
          {
            throw webException;
          }
        }
        else
        {
          throw baseException;
        }
      }
    }

    static string Post(string url, string postBody, CancellationToken cancellationToken, string contentType = "application/x-www-form-urlencoded")
    {
      var httpRequest = CreateHttpRequest(url, postBody, contentType, out var postBodyBytes);

      // We throw the cancellation exception not abort the web request.
      cancellationToken.ThrowIfCancellationRequested();

      using (var requestStream = httpRequest.GetRequestStream())
      {
        requestStream.Write(postBodyBytes, 0, postBodyBytes.Length);
      }

      cancellationToken.ThrowIfCancellationRequested();

      var getResponseContentTask = Task.Run(() => GetResponseContent(httpRequest));

      // Wakes every 100 ms to check the token, so cancelling takes effect within about that long
      // even while GetResponse is blocked.
      while (!getResponseContentTask.Wait(100))
      {
        if (cancellationToken.IsCancellationRequested)
        {
          // Abort makes the blocked GetResponse fail and ends the background task; only then is
          // the cancellation exception thrown.
          httpRequest.Abort();
          cancellationToken.ThrowIfCancellationRequested();
        }
      }

      return getResponseContentTask.Result;
    }

    static HttpWebRequest CreateHttpRequest(string url, string postBody, string contentType, out byte[] postBodyBytes)
    {
      var httpRequest = (HttpWebRequest)WebRequest.Create(url);
      // ASCII turns each non-ASCII character into '?', and ContentLength is set from this byte
      // count so the two always match.
      postBodyBytes = Encoding.ASCII.GetBytes(postBody);

      httpRequest.Method = "POST";
      httpRequest.ContentType = contentType;
      httpRequest.ContentLength = postBodyBytes.Length;

      return httpRequest;
    }

    static string GetResponseContent(HttpWebRequest httpRequest)
    {
      using (var httpResponse = (HttpWebResponse)httpRequest.GetResponse())
      {
        return ReadStreamToEnd(httpResponse);
      }
    }

    static string ReadStreamToEnd(HttpWebResponse httpResponse)
    {
      using (var responseStream = GetHttpResponseStream(httpResponse))
      {
        using (StreamReader streamReader = new StreamReader(responseStream))
        {
          return streamReader.ReadToEnd();
        }
      }
    }

    static Stream GetHttpResponseStream(HttpWebResponse httpResponse)
    {
      var responseStream = httpResponse.GetResponseStream();
      if (responseStream == null)
      {
        // Turns a null stream into an explicit error rather than a failure inside StreamReader.
        throw new ApplicationException("Couldn't obtain the response stream");
      }

      return responseStream;
    }
  }
}
