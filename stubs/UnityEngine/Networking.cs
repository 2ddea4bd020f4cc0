// A stand-in for the Unity engine: UnityWebRequest, doing real HTTP through HttpClient. A coroutine
// that yields SendWebRequest() resumes once the response (or the failure) is in; the result, status
// code, error and body then read as the engine reports them.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable
    {
        internal byte[] Data;

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Data = data ?? Array.Empty<byte>();
        }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] Data = Array.Empty<byte>();

        /// <summary>The body received, as UTF-8 text.</summary>
        public string text => System.Text.Encoding.UTF8.GetString(Data);

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient Client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation _operation;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        /// <summary>Seconds before the request gives up; 0 waits for ever.</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public static string EscapeURL(string s) => WebUtility.UrlEncode(s);

        public void SetRequestHeader(string name, string value)
        {
            // The name is not checked here; Unity's SetRequestHeader throws ArgumentException for
            // a null or empty header name.
            _headers.RemoveAll(header => string.Equals(header.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
        }

        /// <summary>Sends the request in the background; the operation is done when the answer or the failure is in.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (_operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; a request can be sent only once.");
            }
            _operation = new UnityWebRequestAsyncOperation();
            HttpRequestMessage message = BuildMessage();
            if (timeout > 0)
            {
                _cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            // The send runs on the thread pool, so result, error and the operation's completion
            // are set off the main thread; Unity completes a request on its main thread.
            Task.Run(() => SendAsync(message));
            return _operation;
        }

        /// <summary>Aborts a request still in flight.</summary>
        public void Dispose()
        {
            if (_operation != null && !_operation.isDone)
            {
                _cancel.Cancel();
            }
            uploadHandler?.Dispose();
            downloadHandler?.Dispose();
        }

        private HttpRequestMessage BuildMessage()
        {
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), url);
            string contentType = "application/octet-stream";
            if (uploadHandler != null)
            {
                message.Content = new ByteArrayContent(uploadHandler.Data);
            }
            foreach (KeyValuePair<string, string> header in _headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    contentType = header.Value;
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            if (message.Content != null)
            {
                message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
            return message;
        }

        private async Task SendAsync(HttpRequestMessage message)
        {
            try
            {
                using (HttpResponseMessage response = await Client.SendAsync(message, _cancel.Token))
                {
                    responseCode = (long)response.StatusCode;
                    byte[] body;
                    try
                    {
                        body = await response.Content.ReadAsByteArrayAsync(_cancel.Token);
                    }
                    catch (Exception exception) when (!(exception is OperationCanceledException))
                    {
                        Fail(Result.DataProcessingError, exception.Message);
                        return;
                    }
                    if (downloadHandler != null)
                    {
                        downloadHandler.Data = body;
                    }
                    if (responseCode >= 400)
                    {
                        error = "HTTP/" + response.Version.ToString(2) + " " + responseCode + " " + response.ReasonPhrase;
                        result = Result.ProtocolError;
                    }
                    else
                    {
                        result = Result.Success;
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Fail(Result.ConnectionError, _cancel.IsCancellationRequested && timeout > 0 ? "Request timeout" : "Request aborted");
            }
            catch (HttpRequestException exception)
            {
                bool unresolved = exception.InnerException is SocketException socket && socket.SocketErrorCode == SocketError.HostNotFound;
                Fail(Result.ConnectionError, unresolved ? "Cannot resolve destination host" : "Cannot connect to destination host");
            }
            finally
            {
                message.Dispose();
                _operation.Complete();
            }
        }

        private void Fail(Result failure, string message)
        {
            result = failure;
            error = message;
        }
    }
}
