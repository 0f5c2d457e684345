/*
 * Exercises the helper's other hooks: work items carried across threads, nested entry points,
 * custom transactions, log and exception capture, timing of plain methods, and the 32-bit entry
 * and exit functions. Most tests start a request first and then read records back by native call
 * name or by finfo. Tests that skip StartRequest check behaviour when the thread has no
 * transaction.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using ILRewriteProfilerHelper.Native;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Serilog.Events;
using Serilog.Parsing;
using Xunit;

namespace ILRewriteProfilerHelper.Tests
{
    public class OtherJobsTests : StandTest
    {
        /// <summary>
        /// Begin/End with no arguments and no return value, used for methods that are only timed.
        /// </summary>
        void CallPlain(long finfo, object instance = null)
        {
            var state = ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object>(instance, finfo);
            ProfilerHelper.PriteriaEndMethod<OtherJobsTests, object>(instance, null, in state);
        }

        [Fact]
        public void WorkItemRunsUnderTheRequestsTransactionOnAnotherThread()
        {
            StartRequest();
            string tx = Records("startFP_BridgeCore").Single().Tx;
            var workItem = new object();
            // Called on the request thread before the worker starts, so the work item can be tied
            // to this transaction.
            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object>(workItem, 20);
            // Starts at -1 rather than zero, so the final assertion fails if the worker never
            // reads its TLS data.
            IntPtr afterExit = (IntPtr)(-1);
            Thread worker;
            // With flow suppressed the worker inherits no ExecutionContext, so only the work-item
            // hooks can give it the request's transaction.
            using (ExecutionContext.SuppressFlow())
            {
                worker = new Thread(() =>
                {
                    var execute = ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object>(workItem, 21);
                    CallPlain(31);
                    ProfilerHelper.PriteriaEndMethod<OtherJobsTests, object>(workItem, null, in execute);
                    afterExit = NativeMethods.getTlsData_Bridge();
                });
                worker.Start();
            }
            worker.Join();

            Assert.Equal(new[] { tx, tx }, Sends(31).Select(r => r.Tx));
            // After the Execute exit, the worker thread's TLS data must be cleared.
            Assert.Equal(IntPtr.Zero, afterExit);
        }

        [Fact]
        public void NestedEntryPointRaisesAndLowersTheHelperDepth()
        {
            StartRequest();
            // StartRequest leaves the depth at 1; the entry point raises it to 2 and its End
            // lowers it back to 1.
            int before = (int)ProfilerHelper.HelperThreadLocal.getHelperDepth();

            var state = ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object>(null, 22);
            int inside = (int)ProfilerHelper.HelperThreadLocal.getHelperDepth();
            ProfilerHelper.PriteriaEndMethod<OtherJobsTests, object>(null, null, in state);

            Assert.Equal((1, 2, 1), (before, inside, (int)ProfilerHelper.HelperThreadLocal.getHelperDepth()));
            Assert.Equal(new[] { "0", "1" }, Sends(22).Select(r => r["eventType"]));
        }

        [Fact]
        public void CustomTransactionStartsAndEndsWithItsMethod()
        {
            // There is no StartRequest here: finfo 23 itself starts the transaction, with the
            // method signature as url, and its End ends that transaction.
            CallPlain(23);

            Record start = Records("startFP_BridgeCore").Single();
            Assert.Equal("MyApp.Jobs.Nightly.Run()", start["url"]);
            var sends = Sends(23);
            Assert.Equal(new[] { start.Tx, start.Tx }, sends.Select(r => r.Tx));
            Assert.Equal("MyApp.Jobs.Nightly.Run()", sends[1]["url"]);
            Assert.Equal(start.Tx, Records("endFP_Bridge").Single().Tx);
        }

        [Fact]
        public void CustomTransactionFaultedAtStartThrowsHavocException()
        {
            // A fault flagged at transaction start must surface as HavocException before any send
            // record is made.
            Assert.Throws<HavocException>(() => ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object>(null, 24));

            Assert.Equal("1", Records("startFP_BridgeCore").Single()["fault"]);
            Assert.DoesNotContain(Sends(24), r => r.Call == "SendToNDC_Bridge");
        }

        [Fact]
        public void CustomLogSendsTheEscapedArgumentAtTheGivenPosition()
        {
            StartRequest();
            object category = "orders", message = "say \"hi\"\nC:\\tmp";
            object a = "a", b = "b", c = "c", d = "d", e = "e";

            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object, object>(null, 25, ref category, ref message);
            // Exactly one log record is expected from these two calls, with each quote, newline
            // and backslash in the message escaped by a backslash.
            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object, object, object, object, object>(null, 28, ref a, ref b, ref c, ref d, ref e);

            Assert.Equal("say \\\"hi\\\"\\nC:\\\\tmp", Records("dumpLogMessage_Bridge").Single()["message"]);
        }

        [Fact]
        public void SerilogEventIsRenderedWithItsProperties()
        {
            StartRequest();
            object logEvent = new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null,
                new MessageTemplateParser().Parse("Order {OrderId} by {User}"),
                new[] { new LogEventProperty("OrderId", new ScalarValue(42)), new LogEventProperty("User", new ScalarValue("ann")) });

            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object>(null, 26, ref logEvent);

            // The template's placeholders are filled from the event's properties, giving 'Order 42
            // by ann'.
            Assert.Equal("Order 42 by ann", Records("dumpLogMessage_Bridge").Single()["message"]);
        }

        /// <summary>
        /// Returns an exception that was actually thrown, so it has a stack trace whose top frame
        /// is this method, plus an inner TimeoutException.
        /// </summary>
        static Exception Thrown()
        {
            try
            {
                throw new InvalidOperationException("order failed", new TimeoutException("db timeout"));
            }
            catch (Exception e)
            {
                return e;
            }
        }

        [Fact]
        public void ExtensionsLoggingExceptionSendsItsDetailsAndRootCause()
        {
            StartRequest();
            object level = Microsoft.Extensions.Logging.LogLevel.Error, eventId = new Microsoft.Extensions.Logging.EventId(7);
            object state = "Order 7 failed", exception = Thrown(), formatter = null;

            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object, object, object, object, object>(null, 27, ref level, ref eventId, ref state, ref exception, ref formatter);

            Assert.Equal("Order 7 failed", Records("dumpLogMessage_Bridge").Single()["message"]);
            Record details = Records("sendStackTraceDetails").Single();
            // Here cause is only the inner exception's message, and class is the outer type's full
            // name.
            Assert.Equal(("order failed", "db timeout", "System.InvalidOperationException"), (details["message"], details["cause"], details["class"]));
            Assert.Equal(typeof(OtherJobsTests).FullName, details["throwingClass"]);
            Assert.Equal(nameof(Thrown), details["throwingMethod"]);
        }

        [Fact]
        public void ExceptionBlockAndLog4NetErrorAreRecorded()
        {
            StartRequest();
            object exception = Thrown(), policy = "Policy";

            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object, object>(null, 29, ref exception, ref policy);
            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object>(null, 30, ref policy);

            Record details = Records("sendStackTraceDetails").Single();
            // On this path cause holds the inner exception's type name and message, unlike the
            // logging path above.
            Assert.Equal(("order failed", "System.TimeoutException: db timeout"), (details["message"], details["cause"]));
            Assert.Equal((typeof(OtherJobsTests).FullName, nameof(Thrown)), (details["throwingClass"], details["throwingMethod"]));
            // Each hook sends one record, yet only one stack-trace details record exists across
            // both calls.
            Assert.Single(Sends(29));
            Assert.Single(Sends(30));
        }

        [Fact]
        public void LoggerLogfileHandsTheMessageOn()
        {
            StartRequest();
            object line = "disk \"full\"";

            // finfo 9 passes the string on as a log message, with its quotes escaped.
            ProfilerHelper.PriteriaBeginMethod<OtherJobsTests, object, object>(null, 9, ref line);

            Assert.Equal("disk \\\"full\\\"", Records("dumpLogMessage_Bridge").Single()["message"]);
        }

        [Fact]
        public void PlainMethodsAreTimedOnlyInsideATransaction()
        {
            // No transaction exists yet, so the call is not timed at all.
            CallPlain(31);
            Assert.Empty(Sends(31));

            StartRequest();
            CallPlain(31);
            CallPlain(32);

            foreach (long finfo in new long[] { 31, 32 })
            {
                var sends = Sends(finfo);
                Assert.Equal(new[] { "0", "1" }, sends.Select(r => r["eventType"]));
                Assert.InRange(long.Parse(sends[1]["wallTime"]), 0, 60_000_000);
            }
        }

        /// <summary>
        /// Native mmap from libc, so this test needs a platform where libc can be loaded.
        /// </summary>
        [DllImport("libc", EntryPoint = "mmap")]
        static extern IntPtr Mmap(IntPtr address, UIntPtr length, int protection, int flags, int fd, IntPtr offset);

        [Fact]
        public unsafe void ThirtyTwoBitHooksRecordARequestASqlCommandAndACacheRead()
        {
            // The 32-bit exit reads the entry time at the address aLocalVar: memory below 2 GiB
            // (a hint address there, taken when that range is free) makes that address valid in
            // this 64-bit process.
            IntPtr local = Mmap((IntPtr)0x20000000, (UIntPtr)4096, 3, 0x22, -1, IntPtr.Zero);
            // The address must be positive and fit in an int, because the 32-bit hooks take it as
            // an int. The value stored there must come back as the exit's startTime.
            Assert.InRange(local.ToInt64(), 1, int.MaxValue);
            *(long*)local = 1234567;
            var httpContext = new DefaultHttpContext();
            httpContext.Request.Method = "GET";
            httpContext.Request.Path = "/legacy";
            object context = HostingContext(httpContext);
            var command = new SqlCommand("SELECT 1 WHERE id = @id", new SqlConnection("Server=db9;Database=Sales"));
            command.Parameters.AddWithValue("@id", 3);
            var cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));

            ProfilerHelper.MgdEnteredFunction32(0, 33, (int)local, null, context, null, null, null);
            ProfilerHelper.MgdEnteredFunction32(0, 34, (int)local, command, null, null, null, null);
            // Entry and exit with the cache and the key "cart:7". The record hash is the key
            // string's hash code, which is stable only within this process, so the test computes
            // it here.
            ProfilerHelper.MgdEnteredFunction32(0, 35, (int)local, cache, "cart:7", null, null, null);
            ProfilerHelper.MgdExitedFunction32(0, 35, (int)local, cache, "cart:7", null, null, null);
            // Set before the request's exit, so the exit record reports 404.
            httpContext.Response.StatusCode = 404;
            ProfilerHelper.MgdExitedFunction32(0, 33, (int)local, null, context, null, null, null);

            Assert.Equal("/legacy|GET", Records("startFP_BridgeCore").Single()["url"]);
            Assert.Equal("/legacy", Sends(33)[0]["url"]);
            Record sql = Sends(34).Single();
            // There is only one record for finfo 34, because its exit is never called.
            Assert.Equal(("SELECT 1 WHERE id = @id", "@id: 3"), (sql["url"], sql["param"]));
            Assert.Equal(2, Sends(35).Count);
            Assert.Equal("cart:7".GetHashCode().ToString(), Sends(35)[0]["hash"]);
            Record exit = Sends(33)[1];
            Assert.Equal(("1", "404", "1234567"), (exit["eventType"], exit["status"], exit["startTime"]));
        }
    }
}
