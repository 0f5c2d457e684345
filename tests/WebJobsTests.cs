/*
 * Checks the helper's web-facing hooks: inbound ASP.NET Core and System.Web requests, injected
 * faults, exception logging, and outbound HttpClient, handler and HttpWebRequest calls. An inbound
 * request is expected to start a transaction with url 'path+query|method', send entry and exit
 * records, and write tracking headers and a session cookie on the response. It then ends and frees
 * the transaction when the hosting context is disposed. Outbound calls get a backend name and one
 * propagation header. The theories at the end call the backend-name builders directly for each
 * naming mode.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ILRewriteProfilerHelper.Native;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace ILRewriteProfilerHelper.Tests
{
    public class WebJobsTests : StandTest
    {
        [Fact]
        public void InboundRequestStartsRecordsEndsAndReleasesItsTransaction()
        {
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Method = "POST";
            httpContext.Request.Path = "/orders";
            httpContext.Request.QueryString = new QueryString("?id=5");
            httpContext.Request.Headers["Cookie"] = "NDSESSIONID=nd-1; NVSESSIONID=nv-2";
            // 'a, b' is cut at the first ', ', so the recorded correlation id is a.
            httpContext.Request.Headers["X-Correlation-Id"] = "a, b";
            object context = HostingContext(httpContext);
            object noException = null;

            var entry = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object, object>(null, 1, ref context);
            // Set between entry and exit, so both the exit record and the end call report 201.
            httpContext.Response.StatusCode = 201;
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, object, Task>(null, Task.CompletedTask, null, in entry);
            var dispose = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object, object, object>(null, 2, ref context, ref noException);
            // A second dispose Begin on the same context must not end or free the transaction
            // again; the Single checks on endFP_Bridge and freeTLSData depend on this.
            ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object, object, object>(null, 2, ref context, ref noException);
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, object>(null, null, in dispose);

            Record start = Records("startFP_BridgeCore").Single();
            Assert.Equal("/orders?id=5|POST", start["url"]);
            Assert.Equal("nd-1", start["ndCookie"]);
            Assert.Equal("nv-2", start["nvCookie"]);
            Assert.Equal("a", start["corrId"]);
            var sends = Sends(1);
            Assert.Equal(new[] { "0", "1" }, sends.Select(r => r["eventType"]));
            Assert.Equal("/orders?id=5", sends[0]["url"]);
            Assert.Equal("201", sends[1]["status"]);
            // The first tracking header starts with the transaction id, and the second pairs it
            // with the nv cookie value.
            Assert.StartsWith("TOPO:tx=" + start.Tx, (string)httpContext.Response.Headers["X-TOPOFP"]);
            Assert.Equal("tx=" + start.Tx + ";nv=nv-2", (string)httpContext.Response.Headers["X-QualatraNV"]);
            Assert.Contains("NDSESSIONID=nd-1", (string)httpContext.Response.Headers["Set-Cookie"]);
            Record response = Records("CaptureHttpReqRespHeaders").First(r => r["type"] == "resp");
            Assert.Equal("201", response["status"]);
            // In the captured response headers, '=' appears as %3d and '/' as %2F.
            Assert.Contains("Set-Cookie=NDSESSIONID%3dnd-1; path%3d%2F", response["headers"]);
            Assert.Equal("201", Records("endFP_Bridge").Single()["status"]);
            Assert.Equal(start.Tx, Records("freeTLSData").Single().Tx);
            // After the dispose End, the thread holds no TLS data.
            Assert.Equal(IntPtr.Zero, NativeMethods.getTlsData_Bridge());
        }

        [Fact]
        public void SystemWebRequestIsRecordedAndEndedOnTheThreadsTransaction()
        {
            int fault = 0;
            // The transaction is started directly through the native call, so the System.Web hooks
            // find one already on the thread.
            IntPtr tx = NativeMethods.startFP_BridgeCore(null, "/legacy.aspx|GET", "", "", "", "", 0, 0, ref fault);

            ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object>(null, 3);
            var finish = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object>(null, 4);
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, object>(null, null, in finish);

            // This hook has no request to read, so the recorded url is UnknownUrl.
            Assert.Equal("UnknownUrl", Sends(3).Single()["url"]);
            // The finish record has status -1, and the transaction's end flag must be set to 1.
            Assert.Equal("-1", Sends(4).Single()["status"]);
            Assert.Single(Records("endFP_Bridge"));
            Assert.Equal(1, NativeMethods.getEndfpFlag(tx));
            Assert.Single(Records("freeTLSData"));
        }

        [Fact]
        public void InjectedInboundFaultGives503AndHavocExceptionAfterEndingTheTransaction()
        {
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Method = "GET";
            httpContext.Request.Path = "/fault/orders";
            object context = HostingContext(httpContext);

            // The /fault path makes the start report a fault. The helper is then expected to set
            // 503 on the response, end and free the transaction, send nothing, and throw.
            Assert.Throws<HavocException>(() => ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object, object>(null, 1, ref context));

            Assert.Equal(503, httpContext.Response.StatusCode);
            Assert.Equal("503", Records("endFP_Bridge").Single()["status"]);
            Assert.Single(Records("freeTLSData"));
            Assert.Empty(Sends(1));
        }

        [Fact]
        public void InjectedOutboundFaultSendsA503FaultEndAndThrowsHavocException()
        {
            StartRequest();
            var handler = new SocketsHttpHandler();
            var request = new HttpRequestMessage(HttpMethod.Get, "http://stock:81/items");

            // Begin throws before any End, so the only exit record comes from the fault path, with
            // status 503 and the backend as url.
            Assert.Throws<HavocException>(() => ProfilerHelper.PriteriaBeginMethod<WebJobsTests, SocketsHttpHandler, HttpRequestMessage>(handler, 7, ref request));

            Record faultEnd = Sends(7).Single(r => r.Call == "SendToNDC_BridgeCore");
            Assert.Equal("1", faultEnd["eventType"]);
            Assert.Equal("503", faultEnd["status"]);
            Assert.Equal("http|stock|81|http://stock:81/items", faultEnd["url"]);
        }

        [Fact]
        public void LogExceptionRethrowsOnlyHavocException()
        {
            var havoc = new HavocException("injected");
            // The same HavocException instance must come back out, not a wrapper around it.
            Assert.Same(havoc, Assert.Throws<HavocException>(() => ProfilerHelper.PriteriaLogException<WebJobsTests, object>(havoc)));

            // Any other exception is not rethrown; it is logged as 'Exception Message = ' followed
            // by its message.
            ProfilerHelper.PriteriaLogException<WebJobsTests, object>(new InvalidOperationException("broken"));

            Assert.Contains(Records("Log"), r => r["message"] == "Exception Message = broken");
        }

        [Fact]
        public void HttpClientSendAsyncNamesTheBackendAddsOneHeaderAndRecordsTheTask()
        {
            StartRequest();
            var client = new HttpClient { BaseAddress = new Uri("http://inventory:8080/api/") };
            var request = new HttpRequestMessage(HttpMethod.Get, "stock?item=7");
            var tagged = new HttpRequestMessage(HttpMethod.Get, "stock");
            // This request already carries the propagation header, so it must keep only its
            // upstream value.
            tagged.Headers.Add("QualatraNDFPInstance", "upstream");

            var state = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, HttpClient, HttpRequestMessage>(client, 5, ref request);
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, HttpClient, Task<HttpResponseMessage>>(client, Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)), null, in state);
            var failing = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, HttpClient, HttpRequestMessage>(client, 5, ref tagged);
            // A faulted task is expected to give a done exit with status 400.
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, HttpClient, Task<HttpResponseMessage>>(client, Task.FromException<HttpResponseMessage>(new HttpRequestException("down")), null, in failing);

            const string backend = "http|inventory|8080|http://inventory:8080/api/stock?item=7";
            var sends = Sends(5);
            Assert.Equal(backend, sends[0]["backend"]);
            // There must be exactly one header value: 'tx=', the transaction id, then ';be='
            // followed by the backend name.
            Assert.StartsWith("tx=", Assert.Single(request.Headers.GetValues("QualatraNDFPInstance")));
            Assert.EndsWith(";be=" + backend, request.Headers.GetValues("QualatraNDFPInstance").Single());
            Assert.Equal("upstream", Assert.Single(tagged.Headers.GetValues("QualatraNDFPInstance")));
            Assert.Contains(sends, r => r["eventType"] == "1" && r["done"] == "1" && r["status"] == "200" && r["url"] == backend);
            Assert.Contains(sends, r => r["eventType"] == "1" && r["done"] == "1" && r["status"] == "400");
        }

        [Fact]
        public void HttpClientHandlerSendAsyncNamesTheBackendFromTheRequest()
        {
            StartRequest();
            var handler = new HttpClientHandler();
            var request = new HttpRequestMessage(HttpMethod.Post, "https://pay.example.com/v1/charge");

            var state = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, HttpClientHandler, HttpRequestMessage>(handler, 6, ref request);
            // A null return value is passed here; only the entry record and the header are
            // checked.
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, HttpClientHandler, Task<HttpResponseMessage>>(handler, null, null, in state);

            // The URL has no explicit port, so the port field is NA.
            Assert.Equal("https|pay.example.com|NA|https://pay.example.com/v1/charge", Sends(6)[0]["backend"]);
            Assert.True(request.Headers.Contains("QualatraNDFPInstance"));
        }

        [Fact]
        public void HttpWebRequestGetResponseGetsTheCorrelationAndPropagationHeaders()
        {
            StartRequest();
            var request = (HttpWebRequest)WebRequest.Create("http://billing:9000/invoices/7");

            var state = ProfilerHelper.PriteriaBeginMethod<WebJobsTests, HttpWebRequest>(request, 8);
            ProfilerHelper.PriteriaEndMethod<WebJobsTests, HttpWebRequest, WebResponse>(request, null, null, in state);

            Record entry = Sends(8)[0];
            // For this hook the last field is host:port plus path, without the scheme.
            Assert.Equal("http|billing|9000|billing:9000/invoices/7", entry["backend"]);
            Assert.StartsWith("tx=" + entry.Tx + ";", request.Headers["QualatraNDFPInstance"]);
            // The stand-in sends "X-Trace:<tx>:<seq>"; the value is cut at its ':'.
            Assert.Equal(entry.Tx, request.Headers["X-Trace"]);
            // Both propagation headers are expected to hold only the transaction id.
            Assert.Equal(entry.Tx, request.Headers["X-Span"]);
            Assert.Equal("200", Sends(8)[1]["status"]);
        }

        [Fact]
        public void PropagationHeadersReplaceThoseOfASystemWebRequest()
        {
            StartRequest();
            var context = new System.Web.HttpContext();
            context.Request.Headers.Add("X-Trace", "upstream");

            // Writes onto the System.Web request headers, replacing the upstream X-Trace value
            // instead of adding a second one.
            ProfilerHelper.getpropogationheader(context, NativeMethods.getTlsData_Bridge());

            string tx = Records("startFP_BridgeCore").Single().Tx;
            Assert.Equal((tx, tx), (context.Request.Headers["X-Trace"], context.Request.Headers["X-Span"]));
        }

        [Fact]
        public void TopologyTextIsAppendedKeepingOneTrailingNewline()
        {
            StartRequest("/topo");

            // The topology text is appended after the input. A trailing newline in the input is
            // kept once at the end, no newline is added when there was none, and empty input gives
            // null.
            Assert.Matches("^app TOPO:tx=\\d+;url=/topo\\|GET;seq=\\d+\n$", ProfilerHelper.getapplicationtstring("app \n"));
            Assert.Matches("^app TOPO:tx=\\d+;url=/topo\\|GET;seq=\\d+$", ProfilerHelper.getapplicationtstring("app "));
            Assert.Null(ProfilerHelper.getapplicationtstring(""));
        }

        [Fact]
        public void RequestHeadersAreEscapedAndTheCorrelationValueCutAtCommaSpace()
        {
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Method = "GET";
            httpContext.Request.Path = "/a,b";
            httpContext.Request.Headers["X-Correlation-Id"] = ", lead";
            httpContext.Request.Headers["Accept"] = new[] { "text/html", "a=b:c|d" };
            object context = HostingContext(httpContext);

            ProfilerHelper.PriteriaBeginMethod<WebJobsTests, object, object>(null, 1, ref context);

            Record start = Records("startFP_BridgeCore").Single();
            // The comma in the path is written as %27.
            Assert.Equal("/a%27b|GET", start["url"]);
            // A value that begins with ', ' is kept whole.
            Assert.Equal(", lead", start["corrId"]);
            // The two Accept values are joined with ',' (written %2C), and '=', ':' and '|' appear
            // as %3D, %3A and %124.
            Assert.Contains("Accept=text/html%2Ca%3Db%3Ac%124d", start["headers"]);
        }

        [Theory]
        [InlineData(0, "http://h:81/a/b/c", "http|h|81|http://h:81/a/b/c")]
        [InlineData(2, "http://h:81/a/b/c", "http://h/a/")]
        [InlineData(9, "http://h/a/b", "http://h/a/b")]
        public void HttpClientBackendNameFollowsTheNamingMode(int mode, string url, string expected)
        {
            Assert.Equal(expected, ProfilerHelper.getBackendNameForHttpClient(new HttpClient(), new HttpRequestMessage(HttpMethod.Get, url), mode));
        }

        /// <summary>
        /// Without an explicit port the https name has NA for the port, and an IPv6 host keeps its
        /// brackets.
        /// </summary>
        [Theory]
        [InlineData(0, "https://h/a/b", "https|h|NA|https://h/a/b")]
        [InlineData(2, "https://h/a/b", "https://h/a/")]
        [InlineData(0, "http://[::1]:81/a", "http|[::1]|81|http://[::1]:81/a")]
        public void HttpClientHandlerBackendNameFollowsTheNamingMode(int mode, string url, string expected)
        {
            Assert.Equal(expected, ProfilerHelper.getBackendNameForHttpClientHandler(new HttpRequestMessage(HttpMethod.Get, url), mode));
        }

        [Fact]
        public void RelativeHttpClientRequestWithoutBaseAddressHasNoBackendName()
        {
            // A relative URI with no BaseAddress leaves host, port and URL as NA and keeps only
            // the scheme http.
            Assert.Equal("http|NA|NA|NA", ProfilerHelper.getBackendNameForHttpClient(new HttpClient(), new HttpRequestMessage(HttpMethod.Get, "stock"), 0));
        }
    }
}

namespace System.Web
{
    /// <summary>The part of System.Web's request context that header propagation writes to.</summary>
    public class HttpRequest { public System.Collections.Specialized.NameValueCollection Headers { get; } = new System.Collections.Specialized.NameValueCollection(); }
    /// <summary>
    /// Request is created once per context, so headers written through it are read back from the
    /// same collection.
    /// </summary>
    public class HttpContext { public HttpRequest Request { get; } = new HttpRequest(); }
}
