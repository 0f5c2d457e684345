/*
 * Handles the managed side of a method-entry hook for 32-bit function identifiers. It resolves the
 * entered method's name and its callout kind through native calls, caching both by functionInfo,
 * and then acts by kind. For request entries it binds per-thread trace data from the HTTP context.
 * For asynchronous hand-offs it parks that data in async_op_hashmap under a callback object's hash
 * and picks it up on the thread that runs the callback. For outgoing HTTP, cache, SQL,
 * document-store, Oracle and queue calls it gathers a label, query or header first. Most paths end
 * by passing the trace data, the function id and the time values to SendToNDC_BridgeCore, keeping
 * the returned string in strspan.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Diagnostics; //for StackTrace
using System.Security;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Net.Http;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Data;
using System.Runtime;
using ILRewriteProfilerHelper.Native;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Each branch reads the argument slot that its hooked method fills, for example args0 for
        /// a SqlCommand or an HttpWebRequest and args1 for an HttpRequestMessage. methodId is not
        /// read. The method returns nothing: its effects are on thread data, the shared maps, the
        /// request headers it edits, strspan and the native side. Exceptions raised after the name
        /// lookup are caught at the bottom and logged, so none of them leaves this method.
        /// </summary>
        [SecuritySafeCritical]
        public static void MgdEnteredFunction32(uint methodId, int functionInfo, int aLocalVar, object args0, object args1, object args2, object args3, object args4)
        {
            // baseTime is set to the Unix epoch only while it still holds DateTime.MinValue, so
            // later calls that see the same helper state leave it unchanged.
            if (HelperThreadLocal.baseTime == DateTime.MinValue) HelperThreadLocal.baseTime = new DateTime(1970, 1, 1, 0, 0, 0);

            string MName = null;
            // The signed functionInfo is reinterpreted as unsigned and used as the key for both
            // caches and every native call. For example, -2 becomes 4294967294.
            uint funcInfo32 = (uint)functionInfo;

            IntPtr methodNamePtr = IntPtr.Zero;
            // Names are cached per funcInfo32. The first entry for a function asks the native
            // getName and copies the ANSI string at the returned pointer; later entries read the
            // map. This lookup runs before the try, so a failure here is not handled by the catch
            // at the end.
            if (methodNameMap32.ContainsKey(funcInfo32))
            {
                MName = methodNameMap32[funcInfo32];
            }
            else
            {
                methodNamePtr = ILRewriteProfilerHelper.Native.NativeMethods.getName(funcInfo32);
                MName = Marshal.PtrToStringAnsi(methodNamePtr);
              
                // The managed copy is stored, not the pointer, so the native buffer is read only
                // once for each function.
                methodNameMap32[funcInfo32] = MName;
            }

            // The same rewritten local feeds both wallTime and startTime. Both are passed through
            // unchanged to every native send.
            long wallTime = aLocalVar;
            // tlsData is zero when no trace context is known. It is filled below from the thread,
            // and in several branches it is replaced by data from a request context, the async map
            // or the native side. Most branches stop on zero without sending anything.
            IntPtr tlsData = IntPtr.Zero;

            try
            {
                long startTime = 0;
                startTime = aLocalVar;

                // This parameterless call reads whatever the current thread already holds. The
                // request-entry and async pick-up branches overwrite the value before they send.
                tlsData = HelperThreadLocal.getTlsData();
                int callOut = 0;

                // Callout kinds are cached the same way as names. A cached 0 means the function is
                // not a callout, which sends every later entry of that function to the else branch
                // at the bottom without asking the native side again.
                if (calloutMap32.ContainsKey(funcInfo32))
                {
                    callOut = calloutMap32[funcInfo32];
                }
                else
                {
                    callOut = ILRewriteProfilerHelper.Native.NativeMethods.isCallOut(funcInfo32);
                    calloutMap32[funcInfo32] = callOut;
                }

                if (callOut != 0)
                {
                    // The cached integer is cast to the callouts enum. A break inside a nested if
                    // leaves the whole switch, which skips any send that would have followed it.
                    switch ((callouts)callOut)
                    {
                        // Request entry. Only three method suffixes are handled here; any other
                        // name with this kind does nothing.
                        case callouts.HTTP_ENTRY:
                            {
                                string url = "UnknownUrl";
                                string requestHeader = null;

                                // The hosting entry reads HttpContext from args1 and takes the
                                // request path as the URL. It reads the trace header from the
                                // incoming request and binds fresh thread data from these values
                                // before sending.
                                if (MName.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync"))
                                {
                                    Log(ConstantParams.ERROR, "For method: [" + MName + "] callOut: [" + callOut.ToString("X") + "] tlsData: [" + tlsData.ToString("X") + "]");

                                    Type type = args1.GetType();
                                    if (type == null)
                                    {
                                        Log(ConstantParams.WARNING, "The type object is null");
                                        break;
                                    }

                                    // The property is looked up by name at run time rather than
                                    // through a static type, so any args1 type that exposes an
                                    // HttpContext property reaches this point.
                                    HttpContext httpContext = (HttpContext)type.GetProperty("HttpContext").GetValue(args1, null);

                                    if (httpContext == null)
                                    {
                                       Log(ConstantParams.WARNING, "HttpContext is passed null for ProcessRequestNotificationPrivate");
                                       break;
                                    }

                                    PathString path = httpContext.Request.Path;
                                    url = path.ToString();
                                    
                                    // The header's StringValues is converted to a string; an
                                    // absent header converts to null.
                                    requestHeader = (string)httpContext.Request.Headers["QualatraNDFPInstance"];

                                    // The four-argument getTlsData replaces the value read earlier
                                    // for this thread. When it yields zero, no span is sent and
                                    // the depth is not raised.
                                    tlsData = HelperThreadLocal.getTlsData(httpContext, requestHeader, url, args1);

                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

                                    // The URL goes in the string slot and -1 in the status slot.
                                    // Each SendToNDC_BridgeCore call in this method returns a
                                    // pointer to an ANSI string, which is copied into the strspan
                                    // field. strspan therefore holds the copy from the latest send
                                    // or end call.
                                    IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, url, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                    strspan = Marshal.PtrToStringAnsi(spanPtr);

                                    // Depth is raised only after the send, so an early break
                                    // leaves this thread's depth unchanged.
                                    HelperThreadLocal.incrementHelperDepth(MName);
                                }
                                else if (MName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand")) // if we are in same thread as request
                                {
                                    // This branch sends with the thread's existing tlsData and the
                                    // default "UnknownUrl", with no zero check before the call.
                                    IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, url, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                    strspan = Marshal.PtrToStringAnsi(spanPtr);

                                    HelperThreadLocal.incrementHelperDepth(MName);

                                }
                                else if (MName.EndsWith("Logger.logfile"))
                                {
                                    // Logger.logfile sends no span. When the thread has data, it
                                    // only switches on the native data-transfer flag, and both
                                    // outcomes of the status check leave the switch the same way.
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

                                    int status = ILRewriteProfilerHelper.Native.NativeMethods.SetenableNDNFDataTransferForPH();

                                    if (status == 0)
                                    {
                                        break;
                                    }

                                }
                                
                            } break;

                        // Asynchronous hand-off. Enqueue-side branches store the current thread's
                        // data in async_op_hashmap, keyed by a callback object's hash code.
                        // Run-side branches remove that data and install it on the thread that
                        // runs the work. For example, QueueUserWorkItemHelper with a callback
                        // whose hash is 42 stores (42, tlsData). ExecuteWorkItem on a pool thread
                        // later receives the same object, finds 42, removes it and sets that data
                        // on its own thread.
                        case callouts.ASYNC_CALL:
                            {
                                if (MName.EndsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper"))
                                {
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

                                    Object threadpoolCallBackObject = args0;
                                    if (threadpoolCallBackObject == null)
                                    {
                                        Log(ConstantParams.WARNING, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null");
                                        break;
                                    }
                                    // The key is GetHashCode widened to long. The pick-up side
                                    // must receive the same object, or one with an equal hash, as
                                    // args0 to find this entry.
                                    long objectHash = threadpoolCallBackObject.GetHashCode();

                                    // Map changes happen under lockObject, the same lock the
                                    // pick-up branches take. A key already present is replaced by
                                    // a remove and then an add, so the newest enqueue for that
                                    // hash wins. No span is sent on the enqueue side.
                                    lock (lockObject)
                                    {
                                        if (!async_op_hashmap.ContainsKey(objectHash))
                                            async_op_hashmap.Add(objectHash, tlsData);
                                        else
                                        {
                                            async_op_hashmap.Remove(objectHash); //remove if any previous key exist in case where PH fail to cleanup hashmap with tlsdata
                                            async_op_hashmap.Add(objectHash, tlsData);
                                        }
                                    }
                                }
                                else if (MName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
                                 {
                                    Object threadpoolCallBackObject = args0;
                                    if (threadpoolCallBackObject == null)
                                    {
                                        Log(ConstantParams.WARNING, "AsyncOP ExecuteWorkItem- 0th argument passed null");
                                        break;
                                    }
                                    long objectHash = threadpoolCallBackObject.GetHashCode();


                                      lock (lockObject)
                                        {
                                            // When the key is absent, TryGetValue sets its out
                                            // argument to the default IntPtr.Zero. That discards
                                            // the value read earlier from this thread, so the
                                            // branch stops below.
                                            async_op_hashmap.TryGetValue(objectHash, out tlsData);

                                            // Each stored entry is taken at most once. It is removed
                                            // even when the lookup found nothing, under the same lock.
                                            async_op_hashmap.Remove(objectHash); //remove after just fetch
                                        }


                                     if (tlsData == IntPtr.Zero)
                                     {
                                         break;
                                     }

                                     // Depth is raised before the data is set on the thread, and
                                     // both happen only when a stored value was found. This
                                     // pick-up sends no span.
                                     HelperThreadLocal.incrementHelperDepth(MName);

                                     HelperThreadLocal.setTlsData(tlsData);

                                }
                                else if (MName.EndsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow"))
                                {

                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

                                    // This scheduling branch keys by args1 rather than args0. Like
                                    // the thread-pool enqueue, it stores the data without sending
                                    // a span.
                                    Object objCallBack = args1;
                                    if (objCallBack == null)
                                    {
                                        Log(ConstantParams.WARNING, "AsyncOP [" + MName + "] 1st argument passed null");
                                        break;
                                    }
                                    long objectHash = objCallBack.GetHashCode();

                                    lock (lockObject)
                                    {
                                        if (!async_op_hashmap.ContainsKey(objectHash))
                                            async_op_hashmap.Add(objectHash, tlsData);
                                        else
                                        {
                                            async_op_hashmap.Remove(objectHash); //remove if any previous key exist in case where PH fail to cleanup hashmap with tlsdata
                                            async_op_hashmap.Add(objectHash, tlsData);
                                        }
                                    }

                                }
                                else if (MName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest"))
                                 {

                                     // The hosted-request branch fetches by args0's hash from the
                                     // same map. The fetched entry is removed under the lock, as
                                     // in the thread-pool pick-up.
                                     Object asyncResult = args0;
                                     if (asyncResult == null)
                                     {
                                         Log(ConstantParams.WARNING, "AsyncOP [" + MName + "] 0th argument passed null for thread id: [" + Thread.CurrentThread.ManagedThreadId + "]");
                                      break;
                                     }
                                       long objectHash = asyncResult.GetHashCode();

                                      lock (lockObject)
                                        {
                                            async_op_hashmap.TryGetValue(objectHash, out tlsData);
                                            async_op_hashmap.Remove(objectHash); //remove after just fetch
                                        }


                                     // With nothing stored under that hash, the data kept in the
                                     // bridge context items for this method name is tried next.
                                     // Only when both sources are zero does the branch stop.
                                     if (tlsData == IntPtr.Zero)
                                     {
                                         tlsData = getTlsData_from_Bridge_Context_Items(MName);
                                         if (tlsData == IntPtr.Zero)
                                         {
                                             break;
                                         }
                                     }

                                     // Here the data is installed before the depth is raised, and
                                     // a span is sent with an empty string. The thread-pool
                                     // pick-up does neither of these.
                                     HelperThreadLocal.setTlsData(tlsData);
                                     HelperThreadLocal.incrementHelperDepth(MName);

                                     IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);
                
			                         strspan = Marshal.PtrToStringAnsi(spanPtr);
                                }
                                else if (MName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || MName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
                                {
                                    // The request-stream branch needs thread data and the
                                    // HttpWebRequest in args0. The backend name depends on the
                                    // configuration value returned by get_configBackendName.
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

                                    HttpWebRequest httpRequest = (HttpWebRequest)args0;

                                    if (httpRequest == null)
                                    {
                                        break;
                                    }

                                    int isConfiguredBackend = get_configBackendName();

                                    string backendNameForHttpWebRequest = getBackendName(httpRequest, isConfiguredBackend);

                                    // The header is written only when the request does not already
                                    // carry a non-empty value. A request that passes through here
                                    // twice therefore keeps its first value.
                                    string headerToGet = httpRequest.Headers.Get("QualatraNDFPInstance");
                                    if (string.IsNullOrEmpty(headerToGet))
                                    {
                                        IntPtr headerToSend = ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendNameForHttpWebRequest);
                                       
                                        if (headerToSend != IntPtr.Zero)
                                        {
                                            string headerToSendManaged = Marshal.PtrToStringAnsi(headerToSend);

                                            if (string.IsNullOrEmpty(headerToSendManaged) == false)
                                            {
                                                // Removing before adding leaves exactly one value
                                                // under the name, even when an empty value was
                                                // already present.
                                                httpRequest.Headers.Remove("QualatraNDFPInstance");
                                                httpRequest.Headers.Add("QualatraNDFPInstance", headerToSendManaged);
                                            }
                                        }
                                    }

                                    // The span is sent whether or not a header was added.
                                    IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                              }
                                else if (MName.EndsWith("log4net.ILog.Error"))
                                {
                                    // For the log call only a span is sent; the logged message
                                    // itself is not read here.
                                    if(tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

	                                IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);
			                          strspan = Marshal.PtrToStringAnsi(spanPtr);

                                }
                                else if (MName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
                                {
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        break;
                                    }

                                    // Stack details are sent only when
                                    // enableStackTraceFromPH_Bridge returns 1. The span below is
                                    // sent in either case.
                                    int retVal = ILRewriteProfilerHelper.Native.NativeMethods.enableStackTraceFromPH_Bridge();

                                    if (retVal == 1)
                                    {
                                        Object exception = args1;
                                        if (exception == null)
                                        {
                                            Log(ConstantParams.WARNING, "Enter:Exception instance is passed null");
                                            break;
                                        }
                                        // args1 is cast only when its runtime type name contains
                                        // "Exception". Otherwise, only the span below is sent.
                                        if (exception.GetType().ToString().Contains("Exception"))
                                        {
                                            Exception e2 = (Exception)exception;
                                            // Each value comes from a new StackTrace built with
                                            // file information. Frame 0 is the first frame of the
                                            // exception's trace. Its file name comes from debug
                                            // symbols and is null when they are unavailable.
                                            StackFrame[] stackFrames = new StackTrace(e2, true).GetFrames();
                                            int count = new StackTrace(e2, true).FrameCount;
                                            int line_number = new StackTrace(e2, true).GetFrame(0).GetFileLineNumber();
                                            string f_name = new StackTrace(e2, true).GetFrame(0).GetFileName();
                                            string method = new StackTrace(e2, true).GetFrame(0).GetMethod().Name.ToString();
                                            string className = new StackTrace(e2, true).GetFrame(0).GetMethod().DeclaringType.ToString();
                                            string packagenamecls = className + "." + method;

                                            // The four calls differ in two fields. A null file
                                            // name is replaced by the literal "FileName", and a
                                            // missing inner exception by "ExceptionCause:-". For
                                            // example, an exception with symbols and no inner
                                            // exception takes the second call with its real file
                                            // name. The last call passes the bare method name
                                            // where the other three pass class.method.
                                            if (e2.InnerException == null && f_name == null)
                                            {
                                                ILRewriteProfilerHelper.Native.NativeMethods.sendStackTraceDetails(tlsData, e2.StackTrace, "FileName", e2.GetType().ToString(), className.ToString(), e2.Message, packagenamecls, line_number, "ExceptionCause:-");
                                            }
                                            else if (e2.InnerException == null)
                                            {
                                                ILRewriteProfilerHelper.Native.NativeMethods.sendStackTraceDetails(tlsData, e2.StackTrace, f_name, e2.GetType().ToString(), className.ToString(), e2.Message, packagenamecls, line_number, "ExceptionCause:-");
                                            }
                                            else if (f_name == null)
                                            {
                                                ILRewriteProfilerHelper.Native.NativeMethods.sendStackTraceDetails(tlsData, e2.StackTrace, "FileName", e2.GetType().ToString(), className.ToString(), e2.Message, packagenamecls, line_number, e2.InnerException.ToString());
                                            }
                                            else
                                            {
                                                ILRewriteProfilerHelper.Native.NativeMethods.sendStackTraceDetails(tlsData, e2.StackTrace, f_name, e2.GetType().ToString(), className.ToString(), e2.Message, method.ToString(), line_number, e2.InnerException.ToString());
                                            }

                                        }
                                    }

                                    IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                                }
                                break;
                            }

                        // Transaction exit. Both handled names need thread data; any other name
                        // with this kind sends nothing.
                        case callouts.TX_EXIT:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }
                 
                                
                                if (MName.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext"))
                                {
                                    // The context is read by reflection from args1, as on request
                                    // entry.
                                    HttpContext httpContext = (HttpContext)args1.GetType().GetProperty("HttpContext").GetValue(args1, null);
                                    if (httpContext == null)
                                    {
                                        Log(ConstantParams.WARNING, "FinishPipeline: context null for method:" + MName);
                                        break;
                                    }

                                  // -1 stands for "no status" and remains only when Response is
                                  // null. That value also suppresses header capture below.
                                  int statusCode = -1;

                                  //adding check for HTTP/S Request and Response headers.
                                  if (httpContext.Response == null) { }
                                  else
                                  {
                                      statusCode = httpContext.Response.StatusCode;
                                  }

                                  HttpResponse httpResp = httpContext.Response;
                                  StringBuilder httpRespStrBuilder = new StringBuilder();

                                    // Response headers become key=value pairs joined by '&'.
                                    foreach (KeyValuePair<string, StringValues> keyValueForHeaders in httpResp.Headers)
                                    {
                                    // A header with several values converts to one comma-joined
                                    // string. The comma is escaped in the second pass below.
                                    string val = (string)keyValueForHeaders.Value;
                                    // '&' and '=' inside values are escaped before joining, so
                                    // each pair can still be split at its first '=' and at '&'.
                                    // Keys are not escaped.
                                    string values = new StringBuilder(val).Replace("&", "%26").Replace("=", "%3d").ToString();                                   
                                    httpRespStrBuilder.Append(keyValueForHeaders.Key + "=" + values + "&");                                  
                                    }

                                  // Trailing '&' and spaces are trimmed, so the last pair has no
                                  // separator. Example: Content-Type "text/html" and X-A "a=b"
                                  // give "Content-Type=text/html&X-A=a%3db".
                                  string headerStrResp = httpRespStrBuilder.ToString().TrimEnd(new char[] { '&', ' ' });

                                  // A string of 2048 characters or fewer is kept whole; a longer
                                  // one is cut to its first 2048, possibly in the middle of a
                                  // pair. The cut comes before the escaping below, which can
                                  // lengthen the result again.
                                  headerStrResp = ((headerStrResp.Length - 2048 <= 0) ? headerStrResp : headerStrResp.Substring(0, 2048));
                                  

                                  // The second pass escapes more characters, among them ',', ':',
                                  // '/' and line breaks, but not '%'. The earlier %26 and %3d
                                  // therefore stay as they are, and the example above becomes
                                  // "Content-Type=text%2Fhtml&X-A=a%3db".
                                  string updHttpRespHeaders = new StringBuilder(headerStrResp).Replace(",", "%2C").Replace("\n", "%0A").Replace("\r", "%0D").Replace("'", "%27").Replace("\"", "%22").Replace("\\", "%5C").Replace("|", "%7C").Replace(":", "%3A").Replace("^", "%5E").Replace("/", "%2F").ToString();

                                  try
                                    {
                                        // Capture needs the native flag to be 1, a non-empty
                                        // header string and a real status code. The thread slot is
                                        // reset to 0 whenever the flag is 1, even when nothing was
                                        // captured.
                                        if (NativeMethods.getHttpRespCaptureFlag() == 1)
                                        {
                                            if (NativeMethods.getHttpRespCaptureFlag() == 1)
                                            {
                                                if (!string.IsNullOrEmpty(updHttpRespHeaders) && statusCode != -1)
                                                    ILRewriteProfilerHelper.Native.NativeMethods.CaptureHttpReqRespHeaders(tlsData, updHttpRespHeaders, "resp", statusCode);
                                            }
                                            
                                            Thread.SetData(httpReqRespFlagSlot, 0);
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure during capture or the slot reset is logged,
                                        // and the exit span is still sent.
                                        int line_number = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                        Log(ConstantParams.ERROR, "Exception Occurred: For method: [" + MName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception in httpReqRespFlagSlot: " + ex.Message + "---line no=" + line_number);
                                    }

                                   // Unlike the entry send, this one carries the response status
                                   // code.
                                   IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", statusCode, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                   strspan = Marshal.PtrToStringAnsi(spanPtr);

                                    // The ND_ORIG_REQUEST item marks a request that still needs
                                    // ending. Removing it before endFP_Bridge means a second exit
                                    // for the same context will not end it again. strspan is then
                                    // overwritten with the end call's string.
                                    if (httpContext != null && httpContext.Items != null && httpContext.Items.ContainsKey(ND_ORIG_REQUEST))
                                    {
                                        httpContext.Items.Remove(ND_ORIG_REQUEST);
                                        IntPtr endPtr = ILRewriteProfilerHelper.Native.NativeMethods.endFP_Bridge(tlsData, funcInfo32, statusCode, wallTime);
                                        strspan = Marshal.PtrToStringAnsi(endPtr);
                                    }
                                }

                                else if (MName.EndsWith("System.Web.HttpRuntime.FinishRequest"))
                                {                            
                                    // statusCode is never updated on this path, so both the send
                                    // and the end call pass -1.
                                    int statusCode = -1;


                                    try
                                    {
                                        // The flag is read through the named slot
                                        // "httpReqRespFlag" and reset through httpReqRespFlagSlot.
                                        // Any exception from reading or resetting it is caught,
                                        // and the send and end calls below still run.
                                        if (httpReqRespFlagSlot != null)
                                        {
                                           if ((int)Thread.GetData(Thread.GetNamedDataSlot("httpReqRespFlag")) == 1)
                                           {
                                              Thread.SetData(httpReqRespFlagSlot,0);
                                           }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                       int line_number = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                        string stack = Environment.StackTrace;

                                    }

                                    // This send passes 0 in the wallTime slot. The end call below
                                    // passes the real wallTime.
                                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", statusCode, 0, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                    strspan = Marshal.PtrToStringAnsi(spanPtr);

                                    // endFP_Bridge closes the request with the real wallTime, and
                                    // its string replaces the one from the send.
                                    IntPtr endPtr = ILRewriteProfilerHelper.Native.NativeMethods.endFP_Bridge(tlsData, funcInfo32, statusCode, wallTime);

                                    strspan = Marshal.PtrToStringAnsi(endPtr);

                                }
                            }

                            break;

                        // Outgoing HTTP. Every branch below needs thread data.
                        case callouts.HTTP_CALLOUT:
                            {
                                // Without thread data, the current managed stack is offered to the
                                // native side and written to the log only when SendStackTraceData
                                // returns true. No span is sent.
                                if (tlsData == IntPtr.Zero)
                                {
                                   string stacktrace = Environment.StackTrace;
                                   if (ILRewriteProfilerHelper.Native.NativeMethods.SendStackTraceData(stacktrace) == true)
                                   {
                                        Log(ConstantParams.WARNING, "StackTrace dumped:\n" + stacktrace);

                                   }
                                }
                                else
                                {
                                   Type type = args0.GetType();
                                   if (type == null)
                                   {
                                      Log(ConstantParams.WARNING, "Type of args[0] returned as null so breaking.");
                                      break;
                                   }
                                   bool validType = false;
                                   // args0's full type name decides the path. The three
                                   // HttpClient-family names take the HttpRequestMessage branch;
                                   // any other type is checked against the HttpWebRequest response
                                   // methods.
                                   if (type.FullName.EndsWith("System.Net.Http.HttpClient") || type.FullName.EndsWith("System.Net.Http.HttpClientHandler") ||
                                       type.FullName.EndsWith("System.Net.Http.SocketsHttpHandler"))
                                   {
                                      validType = true;
                                   }

                                   if (validType)
                                   {

                                      if (MName.EndsWith("System.Net.Http.HttpClient.SendAsync") || MName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync") ||
                                         MName.EndsWith("System.Net.Http.HttpClient.GetAsync") || MName.EndsWith("System.Net.Http.SocketsHttpHandler.SendAsync"))
			                         {
			                            // args1 is expected to be the request message. Its headers
			                            // are edited in place before the real send happens.
			                            HttpRequestMessage request = (HttpRequestMessage)args1;
			                            if (request == null)
			                            {
				                            Log(ConstantParams.ERROR, "Enter:HttpRequestMessage passed null");
				                            break;
			                            }

			                            int isConfiguredBackend = get_configBackendName();
			                            string backendNameForHttpClient = null;
			                            // Only HttpClient.SendAsync passes the HttpClient
			                            // instance. GetAsync and the handler methods derive the
			                            // backend from the request alone.
			                            if (MName.EndsWith("System.Net.Http.HttpClient.SendAsync"))
			                            {
				                            backendNameForHttpClient = getBackendNameForHttpClient((HttpClient)args0, request, isConfiguredBackend);
			                            }
                                        else
			                            {
				                            backendNameForHttpClient = getBackendNameForHttpClientHandler(request, isConfiguredBackend);
			                            }

			                            // The header is added only when it is absent from the
			                            // request headers. When getCallOutInfoHeader returns a
			                            // zero pointer, this is logged at debug level and the
			                            // request goes out without it.
			                            if (!request.Headers.Contains("QualatraNDFPInstance"))
			                            {
				                            IntPtr headerToSend = ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendNameForHttpClient);
				                            if (headerToSend == IntPtr.Zero)
				                            {
					                            Log(ConstantParams.DEBUG_TRACE, "getCallOutInfoHeader returned null for method: " + MName);
				                            }
				                            else
				                            {
				                                string headerToSendManaged = Marshal.PtrToStringAnsi(headerToSend);

				                                if (!string.IsNullOrEmpty(headerToSendManaged))
				                                {
					                                request.Headers.Add("QualatraNDFPInstance", headerToSendManaged);
				                                }
				                            }

			                            }
			                            // The status slot carries a fixed 200 for each outgoing
			                            // HttpClient span.
			                            IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", 200, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

			                            strspan = Marshal.PtrToStringAnsi(spanPtr);
                                  }


			                    }
			                    else
			                    {
			                        // The response branch for HttpWebRequest follows the
			                        // request-stream branch with three differences: it logs a zero
			                        // header pointer, it adds the header without removing first,
			                        // and after sending it calls getpropogationheader with the
			                        // request and the thread data.
			                        if (MName.EndsWith("System.Net.HttpWebRequest.GetResponse") || MName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
				                      {

					                    if (tlsData == IntPtr.Zero)
                                                {
					                    break;
				                        }

				                        HttpWebRequest httpRequest = (HttpWebRequest)args0;
				
				                        if(httpRequest == null)
				                        {
					                     break;
				                        }

				                        int isConfiguredBackend = get_configBackendName();
				                        string backendNameForHttpWebRequest = getBackendName(httpRequest, isConfiguredBackend);

				                        string headerToGet = httpRequest.Headers.Get("QualatraNDFPInstance");
				                        if (string.IsNullOrEmpty(headerToGet))
			                         	{
					                    IntPtr headerToSend = ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendNameForHttpWebRequest);

				                        if (headerToSend == IntPtr.Zero)
				                        {
					                        Log(ConstantParams.DEBUG_TRACE, "getCallOutInfoHeader returned null for method: " + MName); ///For DBCalls - URL is empty so we can't figure out a good backend name for remote end point
				                        }
				                        else
				                        {
				                            string headerToSendManaged = Marshal.PtrToStringAnsi(headerToSend);

				                            if (string.IsNullOrEmpty(headerToSendManaged) == false )
				                            {
					                            httpRequest.Headers.Add("QualatraNDFPInstance", headerToSendManaged);
				                            }
				                        }
			                        	}

				                        IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", 200, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

				                        strspan = Marshal.PtrToStringAnsi(spanPtr);          

						                Log(ConstantParams.ERROR, "Before calling grtpropogationheader function --strspan sendtondc "+strspan);
					                    getpropogationheader(args0, tlsData);
				                
			                        }
				
			                   }
                            
                                }

                            } break;

                        // Cache kind. With no thread data, the stack is offered to the native
                        // side, as for outgoing HTTP.
                        case callouts.REDIS:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                   string stacktrace = Environment.StackTrace;
                                    if (ILRewriteProfilerHelper.Native.NativeMethods.SendStackTraceData(stacktrace) == true)
                                   {
                                        Log(ConstantParams.WARNING, "StackTrace dumped:\n" + stacktrace);

                                   }
                                }
                                else if(MName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
                                {
                                    // ConnectionMultiplexer.Connect sends no span; it only resets
                                    // the shared ND_BE_NAME to an empty string.
                                    ND_BE_NAME = "";
                                }
                                else if(MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || 
                                    MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                {

                                   Type type = args1.GetType();

                                   string instance = (string)args1;
                                   if (type == null)
                                   {
                                      Log(ConstantParams.ERROR, "Enter:RedisCache object is passed null ");
                                      break;
                                   }

                                   // The label replaces the key read from args1: GetString gives
                                   // "GET", SetString gives "SET" and GetStringAsync gives
                                   // "GET_ASYNC". "GetStringAsync" does not end in "GetString", so
                                   // each name gets its own label.
                                   if (MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString"))
                                    { 
                                        instance = "GET";
                                    }
                                    else if(MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString"))
                                    {
                                        instance = "SET";
                                    }
                                    else if(MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                    {
                                        instance = "GET_ASYNC";
                                    }
                                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, instance, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0,null,null, startTime, 0/* exceptioncode*/);

                                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                                }

                             } 
                             break;

                        // SQL kind, which also hooks the distributed-cache methods. Connection
                        // opens send nothing, so only the command execution produces a span.
                        case callouts.MSSQL_CALLOUT:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                   string stacktrace = Environment.StackTrace;
                                    if (ILRewriteProfilerHelper.Native.NativeMethods.SendStackTraceData(stacktrace) == true)
                                   {
                                        Log(ConstantParams.WARNING, "StackTrace dumped:\n" + stacktrace);

                                   }
                                }
                                else
                                {

                                   if(MName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") || MName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync")|| MName.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync"))
                                   {    
                                        //blocked current opening and executing query is into one break
                                   }
                                   else if(MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") ||
                                         MName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                   {
                                      Type type = args1.GetType();

                                      // The key's hash code is sent in the exception-code slot,
                                      // with 1 in the third slot and ND_BE_NAME as the name. The
                                      // cache kind above sends an operation label instead.
                                      int keyHash = args1.GetHashCode();

                                      string instance = (string)args1;

                                      // GetString is the hooked method itself, so the value is
                                      // read the way it reads it: the cache's Get, as UTF-8.
                                      byte[] cachedBytes = ((IDistributedCache)args0).Get(instance);
                                      string cachedValue = cachedBytes == null ? null : Encoding.UTF8.GetString(cachedBytes);
                                      
                                      if (type == null)
                                      {
                                         Log(ConstantParams.ERROR, "Enter:RedisCache object is passed null ");
                                         break;
                                      }
                                      IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 1, ND_BE_NAME, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0,null,null, startTime, keyHash);

                                      strspan = Marshal.PtrToStringAnsi(spanPtr);
                                   }
                                   
                                   else if(MName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || MName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || MName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
                                   {
                                        // instance is refered as   SqlCommand
                                        Type type = args0.GetType();
                                        if (type == null)
                                        {
                                            Log(ConstantParams.WARNING, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
                                            break;
                                        }
                                        // CommandText is read by reflection, so commands from both
                                        // SqlClient namespaces go through the same code.
                                        String squery = (string)type.GetProperty("CommandText").GetValue(args0, null);

                                    String sqlParam = null;
                                    try
                                    {

                                        // The parameter text is optional: a failure is logged,
                                        // sqlParam stays null, and the query is still sent.
                                        sqlParam = GetParameterValueForSql(args0);
                                        
                                    }
                                    catch (Exception sqlParamExcp)
                                    {
                                        int line_number = new StackTrace(sqlParamExcp, true).GetFrame(0).GetFileLineNumber();
                                        Log(ConstantParams.WARNING, "Exception Occurred: For method: [" + MName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + sqlParamExcp.Message + "---line no=" + line_number);
                                    }

                                    //for ExecuteQueryString length limit of 2048 characters
                                    if (!string.IsNullOrEmpty(squery) && squery.Length > 2048)
                                    {
                                        // A query longer than 2048 characters is cut, so a
                                        // 5000-character query sends its first 2048. A null or
                                        // empty query passes through unchanged.
                                        squery = squery.Substring(0, 2048);
                                    }

                                    // The parameter text travels in the sqlparam slot, separate
                                    // from the query text.
                                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, squery, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0, null, sqlParam, startTime, 0/* exceptioncode*/);
                                    strspan = Marshal.PtrToStringAnsi(spanPtr);

                                   }
                                }
                            } 
                            break;

                        // Document-store kind. Six collection write methods send
                        // "<namespace>_<OP>"; for example, "shop.orders" with InsertOneAsync sends
                        // "shop.orders_INSERT". The One and Many forms of update and delete share
                        // a suffix. Other names with this kind send nothing.
                        case callouts.MONGO_DB:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                   string stacktrace = Environment.StackTrace;

                                    if (ILRewriteProfilerHelper.Native.NativeMethods.SendStackTraceData(stacktrace) == true)
                                   {
                                        Log(ConstantParams.WARNING, "StackTrace dumped:\n" + stacktrace);

                                   }
                                }
                                else
                                {

                                   if(MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") || MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") || MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || 
                                       MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") || MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
                                   {
                                      // instance is refered as   mongoCollection
			                         Type type = args0.GetType();
                                     if (type == null)
                                     {
                                        Log(ConstantParams.WARNING, "instance is passed null for ["+MName+ "]");
                                        break;
                                     }

			                         // CollectionNamespace and its FullName are both read by
			                         // reflection, starting from args0.
			                         var collectionNamespace = type.GetProperty("CollectionNamespace").GetValue(args0, null); //collectionNamespace object
                                     if (collectionNamespace == null)
                                     {
                                        Log(ConstantParams.WARNING, "collectionNamespace is passed null for ["+ MName + "]");
                                        break;
                                     }
			
                                     String collection = (string)collectionNamespace.GetType().GetProperty("FullName").GetValue(collectionNamespace, null);
			                         
                                    Log(ConstantParams.WARNING, "inside mgdentered: collection: " + collection);

			                         String mongoOperatorType = collection;
			                         if (MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync"))
			                         {
				                       mongoOperatorType = mongoOperatorType + "_INSERT";
			                         }
                                     else if(MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync"))
			                         {
			                            mongoOperatorType = mongoOperatorType + "_REPLACE";
			                         }
			                         else if (MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
			                         {
				                        mongoOperatorType = mongoOperatorType + "_UPDATE";
			                         }
			                         else if (MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || MName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync"))
			                         {
				                        mongoOperatorType = mongoOperatorType + "_DELETE";
			                         }

			
			                        IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32,0,  mongoOperatorType, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0/*status*/, null, null /*sqlparam*/, startTime, 0/* exceptioncode*/);

			                        strspan = Marshal.PtrToStringAnsi(spanPtr);

                                   }
                                }
                            }
                            break;
                        // Two Oracle providers are handled, and for both the connection opens send
                        // nothing. The System.Data client's commands send the truncated query
                        // only. The managed client's commands also add parameter text from
                        // GetParameterValueForOracle, whose failure is logged without stopping the
                        // send.
                        case callouts.ORACLE://Oracle   
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                   string stacktrace = Environment.StackTrace;

                                    if (ILRewriteProfilerHelper.Native.NativeMethods.SendStackTraceData(stacktrace) == true)
                                   {
                                        Log(ConstantParams.WARNING, "StackTrace dumped:\n" + stacktrace);

                                   }
                                }
                                else
                                {

                                   if(MName.EndsWith("System.Data.OracleClient.OracleConnection.Open"))
                                   {    
                                        //blocked current opening and executing query is into one break
                                   } 
                                   else if(MName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || MName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
                                   {
                                        Type type = args0.GetType();
                                        if (type == null)
                                        {
                                            Log(ConstantParams.ERROR, "Enter:OracleConnection instance is passed null for ["+ MName +"]");
                                            break;
                                        }
                                        String squery = (string)type.GetProperty("CommandText").GetValue(args0, null); 

                                        //for ExecuteQueryString length limit of 2048 characters
                                        if (!string.IsNullOrEmpty(squery) && squery.Length > 2048)
                                        {
                                            squery = squery.Substring(0, 2048);
                                        }

                                        IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, squery, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0 /*status*/, null, null/*sqlparam*/, startTime, 0/* exceptioncode*/);
                                        strspan = Marshal.PtrToStringAnsi(spanPtr);
                                   }
                                   else if (MName.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
                                   {
                                        //blocked current opening and executing query is into one break
                                   }
                                   else if (MName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || MName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))
                                   {
                                        Type type = args0.GetType();
                                        if (type == null)
                                        {
                                            Log(ConstantParams.ERROR, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient");
                                            break;
                                        }
                                        String squery = (string)type.GetProperty("CommandText").GetValue(args0, null);

                                        String oracleParam = null;
                                        try
                                        {
                                            oracleParam = GetParameterValueForOracle(args0);
                                        }
                                        catch (Exception oracleParamExcp)
                                        {
                                            int line_number = new StackTrace(oracleParamExcp, true).GetFrame(0).GetFileLineNumber();
                                            Log(ConstantParams.ERROR, "Exception Occurred: For method: [" + MName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + oracleParamExcp.Message + "---line no=" + line_number);
                                        }

                                        //for ExecuteQueryString length limit of 2048 characters
                                        if (!string.IsNullOrEmpty(squery) && squery.Length > 2048)
                                        {
                                            squery = squery.Substring(0, 2048);
                                        }

                                        IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, squery, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0 /*status*/, null, oracleParam, startTime, 0/* exceptioncode*/);
                                        strspan = Marshal.PtrToStringAnsi(spanPtr);
                                   }
                                }
                            
                            } 
                            break;

                        // Custom log kind. The native side gives the 1-based position of the
                        // message argument, and positions 1 to 5 map to args0 through args4, so
                        // position 3 reads args2. Only an argument whose runtime type is exactly
                        // string is used. Any other position is logged and yields no message.
                        case callouts.CUSTOM_LOG:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                try
                                {
                                    int argPosition = NativeMethods.getArgsPosForCustomLog(MName);
                                    string logMessage = null;

                                    if (argPosition == 1)
                                    {
                                        if (args0.GetType() == typeof(string))
                                        {
                                            logMessage = (string)args0;
                                        }
                                    }
                                    else if (argPosition == 2)
                                    {
                                        if (args1.GetType() == typeof(string))
                                        {
                                            logMessage = (string)args1;
                                        }
                                    }
                                    else if (argPosition == 3)
                                    {
                                        if (args2.GetType() == typeof(string))
                                        {
                                            logMessage = (string)args2;
                                        }
                                    }
                                    else if (argPosition == 4)
                                    {
                                        if (args3.GetType() == typeof(string))
                                        {
                                            logMessage = (string)args3;
                                        }
                                    }
                                    else if (argPosition == 5)
                                    {
                                        if (args4.GetType() == typeof(string))
                                        {
                                            logMessage = (string)args4;
                                        }
                                    }
                                    else if (argPosition > 5 || argPosition <= 0)
                                    {
                                        Log(ConstantParams.ERROR, "Position of argument in method is greater than 4 or equal to 0 and currently we do not handle for these cases.");
                                    }

                                    // A message is dumped only when it is non-empty; the span with
                                    // an empty string follows either way.
                                    if (!string.IsNullOrEmpty(logMessage))
                                    {
                                        NativeMethods.dumpLogMessage_Bridge(tlsData, logMessage);
                                    }

                                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);
                                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                                }
                                catch (Exception customLogExcp)
                                {
                                    int line_number = new StackTrace(customLogExcp, true).GetFrame(0).GetFileLineNumber();
                                    Log(ConstantParams.ERROR, "Exception Occurred: For method: [" + MName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + customLogExcp.Message + "---line no=" + line_number);
                                }

                                // A second send, with the method name, runs after the try. It
                                // happens even when reading the message or the first send failed,
                                // so a successful pass sends two spans and leaves the second one's
                                // string in strspan.
                                IntPtr methodSpanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, MName, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);
                                strspan = Marshal.PtrToStringAnsi(methodSpanPtr);
                            }
                            break;

                        // Custom entry starts a flow through startFP_BridgeCore with the method
                        // name. It then reads the data the native side now holds for the thread,
                        // and that value, not the one read at the top, is used for the send.
                        case callouts.CUSTOM_ENTRY:
                            {
                                int fpStatus = 0;
                                NativeMethods.startFP_BridgeCore(null, MName, "btStr", null, null, null, 0, startTime, ref fpStatus);

                                tlsData = NativeMethods.getTlsData_Bridge();
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }

                                IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, MName, -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);
                                strspan = Marshal.PtrToStringAnsi(spanPtr);
                            }
                            break;

#region ND_MQ_ProtocolSupport

                        // Queue calls turn args0's string form into a backend name and request a
                        // header for it. These branches send with tlsData as read at the top,
                        // without a zero check.
                        case callouts.RABBITMQ_CALLOUT:
                            {
                                if (MName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
                                {
                                    String consumerTag = args0.ToString();

                                    string backendName = getConnectionStringForMQ(consumerTag);

                                    IntPtr headerToSend = ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                    
                                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0,null,null, startTime, 0/* exceptioncode*/);
                                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                                }
                                else if (MName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
                                {
                                    String consumerTag = args0.ToString();

                                    string backendName = getConnectionStringForMQ(consumerTag);
                                    IntPtr headerToSend = ILRewriteProfilerHelper.Native.NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                    IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId,0,null,null, startTime, 0/* exceptioncode*/);
                                    strspan = Marshal.PtrToStringAnsi(spanPtr);
                                }
                            }
                            break;
#endregion ND_MQ_ProtocolSupport
                        // MoveNext entries need thread data.
                        case callouts.MOVENEXT_METHOD:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }
                                
                                // Data is pushed to the native side only when this thread's helper
                                // depth is 0 or less; nested entries keep what is already there.
                                // Depth is raised after the send, so the first MoveNext at depth 0
                                // pushes the data and the next one does not.
                                int depth = (int)HelperThreadLocal.getHelperDepth();
                                if (depth <= 0)
                                {
                                   ILRewriteProfilerHelper.Native.NativeMethods.setTlsData_Bridge(tlsData);
                                }

                                IntPtr spanPtr = NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                strspan = Marshal.PtrToStringAnsi(spanPtr);

                                HelperThreadLocal.incrementHelperDepth(MName);
                            }
                            break;

                        // Any other callout kind sends a plain span with an empty string when
                        // thread data exists.
                        default:
                            {
                                if (tlsData == IntPtr.Zero)
                                {
                                    break;
                                }


                                 IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                                 strspan = Marshal.PtrToStringAnsi(spanPtr);
                               
                            }

                            break;
                    }

                }
                else
                {


                    // We are here means there is no http request and no callout thread->Sockets
                    if (tlsData == IntPtr.Zero)
                    {
                        // Trace the hanging issue
                        if (MName.EndsWith("System.Net.Sockets.Socket.InitializeSockets"))
                        {
                            // With no callout and no thread data, only Socket.InitializeSockets
                            // does anything: the current stack is logged as a warning.
                            String stackTrace = Environment.StackTrace;
                           Log(ConstantParams.WARNING, "StackTrace dumped:\n" + stackTrace);

                        }
                        // Thread level tagging is not done so we cant do anything at this moment

                    }
                    else
                    {
                        Log(ConstantParams.WARNING, "HERE tlsdata:" + tlsData);
                        // A function that is not a callout but runs on a thread with data gets a
                        // plain span with an empty string.
                        IntPtr spanPtr = ILRewriteProfilerHelper.Native.NativeMethods.SendToNDC_BridgeCore(tlsData, funcInfo32, 0, "", -1, wallTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null/*status*/, null/*sqlparam*/, startTime, 0/* exceptioncode*/);

                        strspan = Marshal.PtrToStringAnsi(spanPtr);
                    }

                }
            }
            catch (Exception exp)
            {
                // The line number comes from frame 0 of the caught exception's trace and is 0 when
                // no symbols are available. The exception is logged with the method name and
                // thread id, and it is not rethrown.
                int line_number = new StackTrace(exp, true).GetFrame(0).GetFileLineNumber();
                Log(ConstantParams.ERROR, "Exception Occurred: For method: [" + MName + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId + "] Exception: [" + exp.Message + "---line no=" + line_number);
            }
        }
    }
}
