// Stand-in for Square's OkHttp (Square.OkHttp3) as the app and the player call it: requests are
// handed on to System.Net.Http.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Java.Util.Concurrent;

namespace Square.OkHttp3
{
    public class OkHttpClient : Java.Lang.Object
    {
        readonly HttpClient http;

        public OkHttpClient() : this(TimeSpan.FromSeconds(10)) { }
        OkHttpClient(TimeSpan timeout) { http = new HttpClient { Timeout = timeout }; }

        public ICall NewCall(Request request) => new Call(http, request);

        public class Builder : Java.Lang.Object
        {
            TimeSpan timeout = TimeSpan.FromSeconds(10);
            Builder Set(long value, TimeUnit unit)
            {
                // All three timeouts fold into one total request timeout, the largest given and
                // never under ten seconds, where OkHttp keeps separate connect, read and write
                // timeouts.
                timeout = TimeSpan.FromMilliseconds(Math.Max(timeout.TotalMilliseconds, value * unit.Milliseconds));
                return this;
            }
            public Builder ConnectTimeout(long value, TimeUnit unit) => Set(value, unit);
            public Builder ReadTimeout(long value, TimeUnit unit) => Set(value, unit);
            public Builder WriteTimeout(long value, TimeUnit unit) => Set(value, unit);
            public OkHttpClient Build() => new OkHttpClient(timeout);
        }
    }

    public class HttpUrl : Java.Lang.Object
    {
        readonly string url;
        internal HttpUrl(string url) { this.url = url; }
        public override string ToString() => url;
    }

    public class Request : Java.Lang.Object
    {
        readonly HttpUrl url;
        internal readonly string UserAgent;
        Request(HttpUrl url, string userAgent) { this.url = url; UserAgent = userAgent; }
        public HttpUrl Url() => url;

        public class Builder : Java.Lang.Object
        {
            string url, userAgent;
            public Builder Url(string url) { this.url = url; return this; }
            /// <summary>
            /// Only User-Agent is kept; any other header is dropped, unlike OkHttp, which sends
            /// every header added.
            /// </summary>
            public Builder Header(string name, string value) { if (name == "User-Agent") userAgent = value; return this; }
            public Request Build() => new Request(new HttpUrl(url), userAgent);
        }
    }

    public class ResponseBody : Java.Lang.Object
    {
        readonly Stream stream;
        internal ResponseBody(Stream stream, long length) { this.stream = stream; ContentLength = length; }
        public long ContentLength { get; }
        public Stream ByteStream() => stream;
        public void Close() => stream.Dispose();
    }

    public class Response : Java.Lang.Object
    {
        readonly Request request;
        readonly ResponseBody body;
        internal Response(Request request, ResponseBody body, int code) { this.request = request; this.body = body; Code = code; }
        public int Code { get; }
        public bool IsSuccessful => Code >= 200 && Code < 300;
        public Request Request() => request;
        public ResponseBody Body() => body;
    }

    public interface ICall
    {
        Response Execute();
        void Enqueue(Action<ICall, Response> onResponse, Action<ICall, Java.IO.IOException> onFailure);
    }

    class Call : ICall
    {
        readonly HttpClient http;
        readonly Request request;
        public Call(HttpClient http, Request request) { this.http = http; this.request = request; }

        public Response Execute()
        {
            try
            {
                var message = new HttpRequestMessage(HttpMethod.Get, request.Url().ToString());
                if (request.UserAgent != null) message.Headers.TryAddWithoutValidation("User-Agent", request.UserAgent);
                var answer = http.Send(message, HttpCompletionOption.ResponseHeadersRead);
                return new Response(request, new ResponseBody(answer.Content.ReadAsStream(), answer.Content.Headers.ContentLength ?? -1), (int)answer.StatusCode);
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is IOException)
            {
                throw new Java.IO.IOException(e.Message, e);
            }
        }

        /// <summary>Runs the call on a worker thread and calls back there.</summary>
        public void Enqueue(Action<ICall, Response> onResponse, Action<ICall, Java.IO.IOException> onFailure)
        {
            Task.Run(() =>
            {
                Response response;
                try { response = Execute(); }
                catch (Java.IO.IOException e) { onFailure(this, e); return; }
                onResponse(this, response);
            });
        }
    }
}
