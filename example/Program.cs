/*
 * Walks one inbound GET request through the profiler helper's hooks in the order the instrumented
 * framework methods would run them. The order is the hosting entry, an outbound HttpClient send, a
 * SQL reader, the end of the request and the disposal of the hosting context. Each Begin call
 * returns a state that is handed back unchanged to its matching End call. Afterwards the program
 * prints the headers the hooks wrote onto the outbound message and the response, which is the
 * visible result of the run.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using ILRewriteProfilerHelper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;

// Does the profiler's part for one web request: calls the hooks the way the rewritten methods
// would, with the real argument objects. The stand-in native profiler prints its records.
class Program
{
    /// <summary>
    /// Function ids passed as finfo; each Begin/End pair below reuses one id for both of its calls.
    /// </summary>
    const long ProcessRequestAsync = 1, SendAsync = 2, ExecuteReader = 3, DisposeContext = 4;

    static void Main()
    {
        var httpContext = new DefaultHttpContext();
        httpContext.Request.Method = "GET";
        httpContext.Request.Path = "/orders";
        httpContext.Request.QueryString = new QueryString("?id=5");
        httpContext.Request.Headers["Cookie"] = "NDSESSIONID=nd-1234; NVSESSIONID=nv-5678";
        httpContext.Request.Headers["X-Correlation-Id"] = "corr-42";
        // The hosting context that HostingApplication.ProcessRequestAsync receives.
        Type contextType = Type.GetType("Microsoft.AspNetCore.Hosting.HostingApplication+Context, Microsoft.AspNetCore.Hosting", true);
        // The true argument lets Activator use a non-public constructor; the HttpContext property
        // is then filled so the entry hook can read the request through it.
        object hostingContext = Activator.CreateInstance(contextType, true);
        contextType.GetProperty("HttpContext").SetValue(hostingContext, httpContext);

        var request = ProfilerHelper.PriteriaBeginMethod<Program, object, object>(null, ProcessRequestAsync, ref hostingContext);

        var client = new HttpClient { BaseAddress = new Uri("http://inventory:8080/api/") };
        var message = new HttpRequestMessage(HttpMethod.Get, "stock?item=7");
        var send = ProfilerHelper.PriteriaBeginMethod<Program, HttpClient, HttpRequestMessage>(client, SendAsync, ref message);
        Task<HttpResponseMessage> response = Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        ProfilerHelper.PriteriaEndMethod<Program, HttpClient, Task<HttpResponseMessage>>(client, response, null, in send);

        var command = new SqlCommand("SELECT name FROM orders WHERE id = @id",
            new SqlConnection("Server=tcp:db1,1433;Database=Sales;User ID=app;Password=secret"));
        command.Parameters.AddWithValue("@id", 5);
        var query = ProfilerHelper.PriteriaBeginMethod<Program, SqlCommand>(command, ExecuteReader);
        ProfilerHelper.PriteriaEndMethod<Program, SqlCommand, SqlDataReader>(command, null, null, in query);

        httpContext.Response.StatusCode = 200;
        // The outer request is ended only after the outbound and SQL pairs have ended, which keeps
        // them nested inside it.
        ProfilerHelper.PriteriaEndMethod<Program, object, Task>(null, Task.CompletedTask, null, in request);

        object noException = null;
        // noException is null, so the context is disposed as if the request finished without an
        // error.
        var dispose = ProfilerHelper.PriteriaBeginMethod<Program, object, object, object>(null, DisposeContext, ref hostingContext, ref noException);
        ProfilerHelper.PriteriaEndMethod<Program, object>(null, null, in dispose);

        Console.WriteLine("Outbound request headers:");
        foreach (var header in message.Headers)
            Console.WriteLine($"  {header.Key}: {string.Join(", ", header.Value)}");
        Console.WriteLine($"Response status: {httpContext.Response.StatusCode}");
        Console.WriteLine("Response headers:");
        foreach (var header in httpContext.Response.Headers)
            Console.WriteLine($"  {header.Key}: {header.Value}");
    }
}
