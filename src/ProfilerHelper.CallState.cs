/*
 * Per-request tracing state for the profiler helper. HelperThreadLocal ties a native transaction
 * handle (tlsData) to the current thread and HttpContext: getTlsData(context, ...) reuses the
 * handle from native storage or context.Items, or starts a new transaction from the request's URL,
 * escaped headers, session cookies and correlation header, then stores it in both places and may
 * add response headers and a cookie. A per-thread helper depth kept in named data slots counts
 * nesting, and reduceHelperDepth clears the native handle when it falls below 1. CallTargetReturn
 * and CallTargetState carry values between instrumented method entry and exit, and
 * TaskCompletionHandler reports asynchronous results once their Task finishes.
 */
using System;
using ILRewriteProfilerHelper.Native;
using System.Collections.Generic;
using System.Threading;
using System.Text;
using System.Linq;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http;
using System.Runtime.InteropServices;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace ILRewriteProfilerHelper
{
  public partial class ProfilerHelper
  {
    /// <summary>
    /// Members are static: the slot objects and cached pointers are shared by all threads, while
    /// the values stored in the slots are per thread.
    /// </summary>
    internal sealed class HelperThreadLocal
    {
      /// <summary>
      /// Origin of the microsecond timestamps sent when a transaction starts; left at
      /// DateTime.MinValue they count from year 1.
      /// </summary>
      public static DateTime baseTime = DateTime.MinValue;
      /// <summary>
      /// Name pointers are fetched from the bridge once and cached, and a zero pointer is fetched
      /// again on the next call. Outputs change only when something is found, so a missing cookie
      /// leaves the caller's value (usually "") as it was. An exception is logged and leaves
      /// whatever was set before it.
      /// </summary>
      [System.Security.SecuritySafeCritical]
      public static void GetNDNVCookie(HttpContext context,ref string NDCookieValue, ref string NVCookieValue, ref string NDCookieName)
      {
        try
        {
          if (NDCookieNamePtr == IntPtr.Zero)
            NDCookieNamePtr = NativeMethods.getNDSessionCookieName_Bridge();
          if (NDCookieNamePtr != IntPtr.Zero)
            NDCookieName = Marshal.PtrToStringAnsi(NDCookieNamePtr);
          if (NVCookieNamePtr == IntPtr.Zero)
            NVCookieNamePtr = NativeMethods.getNVSessionCookieName_Bridge();
          // The NV name stays empty when the bridge gives no pointer. It is local because only its
          // cookie value goes back to the caller.
          String NVCookieName = "";
          if (NVCookieNamePtr != IntPtr.Zero)
            NVCookieName = Marshal.PtrToStringAnsi(NVCookieNamePtr);
          string nd_sesion_id_captured = context.Request.Cookies[NDCookieName];
          if (nd_sesion_id_captured !=null)
            NDCookieValue = nd_sesion_id_captured;
          string nv_sesion_id_captured = context.Request.Cookies[NVCookieName];
          if(nv_sesion_id_captured !=null)
           NVCookieValue = nv_sesion_id_captured;
        }
        catch (Exception e)
        {
          // GetFileLineNumber returns 0 when no symbol information is available, so the logged
          // line number may be 0.
          int lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          Log(ConstantParams.ERROR, "Exception Occurred: for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + e.Message + "---line no=" + lineNum.ToString());
        }
      }
      /// <summary>
      /// Returns the handle found through getTlsData_from_Bridge_Context_Items and creates the
      /// three named data slots once per process. Seeding happens only in the call that creates the
      /// slots and only on that call's thread: depth 0 as an IntPtr, both flags 1. Errors are
      /// logged, and the handle read so far is returned, IntPtr.Zero if none.
      /// </summary>
      [System.Security.SecuritySafeCritical]
      public static IntPtr getTlsData()
      {
        IntPtr v_tlsData = IntPtr.Zero;
        try
        {
          v_tlsData = getTlsData_from_Bridge_Context_Items("getTlsData");

          // Initialize ThreadLocal slots
          if (helperDepthSlot == null)
          {
            helperDepthSlot = System.Threading.Thread.GetNamedDataSlot("helperDepth");
            stackTraceFlagSlot = System.Threading.Thread.GetNamedDataSlot("stackTraceFlag");
            httpReqRespFlagSlot = System.Threading.Thread.GetNamedDataSlot("httpReqRespFlag");
            
            object val = null;
            try
            {
              val = Thread.GetData(helperDepthSlot);
            }
            catch(Exception ex)
            {
              int lineNum = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
            }
            
            // A null value means this thread has never written the depth slot.
            if (val == null)
            {
              System.Threading.Thread.SetData(helperDepthSlot, (IntPtr)0);
              System.Threading.Thread.SetData(stackTraceFlagSlot, 1);
              System.Threading.Thread.SetData(httpReqRespFlagSlot, 1);
            }
          }
        }
        catch (Exception e)
        {
          int lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          Log(ConstantParams.ERROR, "Exception Occurred: returning v_tlsData as: [" + v_tlsData.ToString("X") + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message + "---line no=" + lineNum.ToString());
          return v_tlsData;
        }
        return v_tlsData;
      }
      
      /// <summary>
      /// Lookup order is native thread storage first, then context.Items[ND_TX_DATA], then a new
      /// transaction via startFP_BridgeCore. A HavocException from the fault path is rethrown; any
      /// other exception is logged and the handle obtained so far is returned. obj is not read
      /// here.
      /// </summary>
      [System.Security.SecuritySafeCritical]
      public static IntPtr getTlsData(HttpContext context,string hdrStr,string url,object obj)
      {
        string NDCookieValue ="";
        string NVCookieValue ="";
        string hdrValue = "";
        IntPtr v_tlsData = IntPtr.Zero;
        // hdrKeyPtr starts at zero on every call, so the correlation header name is fetched from
        // the bridge each time a transaction is started.
        IntPtr hdrKeyPtr= IntPtr.Zero;
        try
        {
          v_tlsData = NativeMethods.getTlsData_Bridge();
          if (v_tlsData == IntPtr.Zero)
            {
              if (context != null && context.Items != null && context.Items.ContainsKey(ND_TX_DATA))
              {
                  // Reuses the handle an earlier call stored for this request and pushes it back
                  // into native thread storage, which had none.
                  v_tlsData = (IntPtr)context.Items[ND_TX_DATA];
                  setTlsData(v_tlsData);
              }
              else
              {
              string NDCookieName = "";
              // Collect the ND and NV session cookies
              if(NativeMethods.enableNVNDFlag() == 1)
                    GetNDNVCookie(context, ref NDCookieValue, ref NVCookieValue, ref NDCookieName);
              // Collect the correlation id header
              if(hdrKeyPtr == IntPtr.Zero)
                hdrKeyPtr = NativeMethods.getCorrelationIdHeaderBridge();
                
              // Without a configured header name, no correlation value is sent.
              if(hdrKeyPtr == IntPtr.Zero)
                  hdrValue = "";
              else
                  {
                    string hdrKey = Marshal.PtrToStringAnsi(hdrKeyPtr);
                    // The StringValues cast joins repeated headers with commas and gives null for
                    // an absent header.
                    hdrValue = (string)context.Request.Headers[hdrKey];
                    
                    // The header may appear more than once in the request; keep only the first value.
                    if(!string.IsNullOrEmpty(hdrValue))
                    {
                      // Repeated headers are joined as "a, b" or "a,b", so cutting at the first
                      // "," keeps "a". A value that starts with "," is kept whole.
                      int nsHdrFirstCommaIndex = hdrValue.IndexOf(',');
                      if (nsHdrFirstCommaIndex > 0)
                      {
                        hdrValue = hdrValue.Substring(0, nsHdrFirstCommaIndex);
                      }
                    }
                  }
              // timediff is elapsed ticks divided by TicksPerMillisecond (10,000) and truncated,
              // so 25,000 ticks give 2 ms.
              DateTime time = DateTime.UtcNow;
              TimeSpan elapsed = DateTime.UtcNow.Subtract(time);
              Int64 timediff = elapsed.Ticks / TimeSpan.TicksPerMillisecond;

              DateTime now = DateTime.UtcNow;
              // A tick is 100 ns, so dividing by 10 gives microseconds since baseTime; 1 ms is
              // 10,000 ticks and becomes 1,000.
              long timestamp = (now - baseTime).Ticks/10L;

              string methodName = context.Request.Method;
              // The HTTP method is appended after a pipe, so "/orders" with POST becomes
              // "/orders|POST" before escaping.
              url = url + "|" + methodName;
              // Commas, newlines, single and double quotes and backslashes are replaced by fixed
              // tokens. The pipe added just above is not escaped, so it still separates URL and
              // method.
              if(!string.IsNullOrEmpty(url))
               url =  new StringBuilder(url).Replace(",", "%27").Replace("\n", "%4A").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").ToString();

              HttpRequest request = context.Request;

              StringBuilder headers = new StringBuilder();
              foreach (KeyValuePair<string, StringValues> header in request.Headers)
              {
                // Joining StringValues gives one comma-separated string for repeated headers. The
                // "&" and "=" are escaped so the key=value&key=value layout can still be split.
                string ReplacedHeader = new StringBuilder((string)header.Value).Replace("&", "%26").Replace("=", "%3D").ToString();

                // Example: headers Host: a and Accept: x&y give "Host=a&Accept=x%26y&", and the
                // trailing & is trimmed next.
                headers.Append(header.Key + "=" + ReplacedHeader + "&");
              }
                // TrimEnd removes any run of trailing spaces and & characters, so an empty header
                // set gives "".
                string requestHeaders = headers.ToString().TrimEnd(new char[] { ' ', '&' });
                if(!string.IsNullOrEmpty(requestHeaders))
                {
                  // This pass runs after & and = inside values were escaped, so the & and =
                  // separators added above survive, while commas, line breaks, quotes, backslash,
                  // pipe, colon, caret and semicolon are replaced. The same escaped string is sent
                  // to startFP_BridgeCore and captured as the request headers.
                  requestHeaders = new StringBuilder(requestHeaders).Replace(",", "%2C").Replace("\n", "%A").Replace("\r", "%4D").Replace("'", "%39").Replace("\"", "%34").Replace("\\", "%5C").Replace("|", "%124").Replace(":", "%3A").Replace("^", "%5E").Replace(";", "%3B").ToString();
                }
              int faultFlag = 0;

              // faultFlag is written by the native call; a nonzero value means this request must
              // be failed.
              NativeMethods.startFP_BridgeCore(hdrStr, url, requestHeaders, NDCookieValue,NVCookieValue, hdrValue, timediff, timestamp, ref faultFlag);
              v_tlsData = NativeMethods.getTlsData_Bridge();
              // On a fault the response status becomes 503, the transaction is ended and its
              // native data freed at once, and a HavocException ends the request. Nothing is
              // stored in context.Items on this path.
              if (faultFlag != 0)
              {
                context.Response.StatusCode =  503;
                IntPtr dataReturned = NativeMethods.endFP_Bridge(v_tlsData, 0, context.Response.StatusCode, timestamp);
                NativeMethods.freeTLSData(v_tlsData);
                throw new HavocException("The inbound call was terminated by a deliberate fault introduced by the agent.");
              }
              // The new handle goes into native thread storage before the request headers are
              // captured against it.
              setTlsData(v_tlsData);
              NativeMethods.CaptureHttpReqRespHeaders(v_tlsData, requestHeaders, "req", -1);

              // Store this TLS data in HttpContext variable
              if(context != null && context.Items != null && context.Items.ContainsKey(ND_TX_DATA)) {}
              else
                  context.Items.Add(ND_TX_DATA, v_tlsData);

              if(context != null && context.Items != null && context.Items.ContainsKey(ND_ORIG_REQUEST)) {}
              else
                context.Items.Add(ND_ORIG_REQUEST, 1);

              // Starting a transaction resets this thread's helper depth to 0 and the
              // request/response flag to 1.
              System.Threading.Thread.SetData(helperDepthSlot, (IntPtr)0);
              System.Threading.Thread.SetData(httpReqRespFlagSlot, 1);
              // With this flag on, a non-empty native string is trimmed and returned in the
              // X-TOPOFP response header. The native buffer is released only after it has been
              // copied.
              if(NativeMethods.enableNFNDFlag() == 1)
                  {
                   IntPtr NfNdPtr = NativeMethods.NDNF_Bridge(v_tlsData);
                  string NF;
                  if (NfNdPtr == IntPtr.Zero)
                  {
                  }
                  else
                  {
                    NF = Marshal.PtrToStringAnsi(NfNdPtr).Trim();
                    context.Response.Headers.Add("X-TOPOFP", NF);
                    NativeMethods.freePtr_Bridge(NfNdPtr);
                  }
                 }

                  // Injecting ND session ID in response cookie
                  if(NativeMethods.enableNVNDFlag() == 1)
                  {
                    // The native string is copied into a managed string before freePtr_Bridge
                    // releases it; the 200 argument is passed on unchanged.
                    IntPtr NDSessIdPtr = NativeMethods.getNDSessionCookie_Bridge(v_tlsData, 200);
                    if (NDSessIdPtr == IntPtr.Zero)
                    {
                    }
                    else
                    {
                       string NDSessId = "";
                       NDSessId = Marshal.PtrToStringAnsi(NDSessIdPtr);
                      // The cookie uses the name read in GetNDNVCookie. If that flag was off,
                      // NDCookieName is still "".
                      context.Response.Cookies.Append(NDCookieName, NDSessId);
                      NativeMethods.freePtr_Bridge(NDSessIdPtr);
                  }
                   
                  // Injecting QualatraNv Value in Response Header
                  IntPtr customHdrValPtr = NativeMethods.getCustomHeader_Bridge(v_tlsData);
                  if(customHdrValPtr == IntPtr.Zero)
                  {
                  }
                  else
                  {
                    string customHdrVal = "";
                    customHdrVal = Marshal.PtrToStringAnsi(customHdrValPtr);
                    context.Response.Headers.Add("X-QualatraNV", customHdrVal);
                    NativeMethods.freePtr_Bridge(customHdrValPtr);
                   }
                 }
              }
            }
            else
              {
                  // Native storage already has a handle. Only at a helper depth above 1 is it
                  // copied into context.Items, and only when missing; at depth 0 or 1 nothing
                  // changes.
                  if(((IntPtr)System.Threading.Thread.GetData(helperDepthSlot)).ToInt32() > 1)
                  {
                        // Store this TLS data in HttpContext variable
                      if(context != null && context.Items != null && !context.Items.ContainsKey(ND_TX_DATA))
                      {
                          context.Items.Add(ND_TX_DATA, v_tlsData);
                          setTlsData(v_tlsData);
                      }
                  }
              }
        }
        catch (Exception e)
        {
             // A HavocException is rethrown so the injected fault still ends the request instead
             // of being swallowed like other errors.
             HavocException  havocEx = e as HavocException;
             if(havocEx != null){
               Log(ConstantParams.WARNING,"HavocException Message = " + e.Message);
               throw havocEx;
             }

             // Other errors do not stop the request: the handle obtained so far, possibly
             // IntPtr.Zero, is recorded and returned.
             Log(ConstantParams.WARNING,"Exception Message = " + e.Message);
             int lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          CallContext.SetData("TLSDATA",v_tlsData);
          return v_tlsData;
        }
        CallContext.SetData("TLSDATA",v_tlsData);
        return v_tlsData;
      }
      /// <summary>
      /// Unboxes this thread's depth; the IntPtr cast of an empty slot (null) throws
      /// NullReferenceException.
      /// </summary>
      public static IntPtr getHelperDepth()
      {
        return (IntPtr) System.Threading.Thread.GetData(helperDepthSlot);
      }
      /// <summary>
      /// Adds 1 to this thread's depth, so 2 becomes 3. p_MethodName appears only in the error log,
      /// and on failure the depth is left unchanged.
      /// </summary>
      [System.Security.SecuritySafeCritical]
      public static void incrementHelperDepth(string p_MethodName)
      {
        try
        {
          int v_helperDepth = ((IntPtr)Thread.GetData(helperDepthSlot)).ToInt32();
          v_helperDepth = v_helperDepth + 1;

          System.Threading.Thread.SetData(helperDepthSlot, (IntPtr)v_helperDepth);
              
        }
        catch (Exception ex)
        {
                int lineNum = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
          Log(ConstantParams.ERROR, "Exception Occurred: for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "] " + p_MethodName + " " + ex.Message + "---line no=" + lineNum.ToString());
          Log(ConstantParams.ERROR, "Exception stackTrace " + ex.StackTrace);
        }
      }
      /// <summary>
      /// Subtracts 1, and a result below 1 stores 0 and clears the native handle with
      /// setTlsData_Bridge(0). Depth 1 becomes 0 and clears it, 3 becomes 2 and keeps it, and 0
      /// stays 0 instead of going negative.
      /// </summary>
      public static void reduceHelperDepth()
      {
            try
               {
                int v_helperDepth = ((IntPtr)Thread.GetData(helperDepthSlot)).ToInt32();
                v_helperDepth = v_helperDepth - 1;
                if (v_helperDepth < 1)
                {
                  System.Threading.Thread.SetData(helperDepthSlot, (IntPtr)0);
                  NativeMethods.setTlsData_Bridge((IntPtr)0);
                }
                else
                {
                  System.Threading.Thread.SetData(helperDepthSlot, (IntPtr)v_helperDepth);
                }

              }
              catch (Exception e)
              {
                int lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                Log(ConstantParams.ERROR, "Exception Occurred: for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "] " + e.Message + "---line no=" + lineNum.ToString());
              }
      }
      /// <summary>
      /// Passes the handle to native thread storage; an exception is logged and not rethrown, so
      /// callers carry on.
      /// </summary>
      public static void setTlsData(IntPtr tlsData)
      {
        try
        {
            NativeMethods.setTlsData_Bridge(tlsData);
        }
        catch (Exception e)
        {
          int lineNum = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          Log(ConstantParams.ERROR, "Exception Occurred: for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception: [" + e.Message + "---line no=" + lineNum.ToString());
        }
      }
    }
  }

    /// <summary>the return value from a CallTarget method invocation that contains a returned value.</summary> 
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public readonly ref struct CallTargetReturn<T>
    {
        /// <summary>
        /// Holds default(T) when the struct comes from GetDefault.
        /// </summary>
        private readonly T _returnValue;

        /// <summary>Initializes a new instance of the <see cref="CallTargetReturn{T}"/> struct.</summary>
        /// <param name="returnValue">Value from the instrumented method.</param> 
        public CallTargetReturn(T returnValue)
        {
            _returnValue = returnValue;
        }

        /// <summary>
        /// Gets the default struct value
        /// </summary>
        /// <returns>Returns an instance of the CallTargetReturn{T} struct that represents an CallTargetReturn{T} with no value set.</returns> 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CallTargetReturn<T> GetDefault() => default;

        /// <summary>
        /// Returns the return value assigned using the CallTargetReturn&lt;T&gt;(T) constructor.
        /// </summary>
        /// <returns>Returns the assigned return value.</returns> 
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public T GetReturnValue() => _returnValue;

        /// <summary>Converts a value to a string.</summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // Formats as the generic type's full name followed by the value in parentheses; a null
            // value gives empty parentheses.
            return $"{typeof(CallTargetReturn<T>).FullName}({_returnValue})";
        }
    }

    /// <summary>the return value from a CallTarget method invocation that has no returned value.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.EditorBrowsable(EditorBrowsableState.Never)]
    public readonly ref struct CallTargetReturn
    {
        /// <summary>
        /// Gets the default struct value
        /// </summary>
        /// <returns>Returns an instance of the CallTargetReturn struct that represents an CallTargetReturn with no value set.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CallTargetReturn GetDefault() => default;
    }

    /// <summary>The state associated with the current method</summary>
    public readonly struct CallTargetState
    {
        /// <summary>
        /// Set only by the internal copy constructor; every other constructor leaves it null.
        /// </summary>
        private readonly System.Diagnostics.Activity? _previousActivity;
        private readonly System.Diagnostics.Activity? _activity;
        private readonly object? _state;
        private readonly DateTimeOffset? _startTime;
        /// <summary>
        /// _finfo through _query are public call-info fields, filled only by the nine-argument
        /// constructor; every other constructor sets them to null.
        /// </summary>
        public readonly object? _finfo;
        /// <summary>
        /// _starttime (object) is a separate field from _startTime (DateTimeOffset?), and StartTime
        /// returns only the latter.
        /// </summary>
        public readonly object? _starttime;
        public readonly object? _arg0, _arg1, _arg2, _arg3, _arg4;
        public readonly string? _backendName;
        public readonly string? _query;

        /// <summary>
        /// Initializes a new instance of the <see cref="CallTargetState"/> struct with an activity
        /// </summary>
        /// <param name="activity">Method's activity</param>
        public CallTargetState(System.Diagnostics.Activity? activity)
        {
            // Every field is assigned explicitly; the call-info fields are null in this
            // constructor.
            _finfo = null;
            _starttime = null;
            _arg0 = null;
            _arg1 = null;
            _arg2 = null;
            _arg3 = null;
            _arg4 = null;
            _backendName = null;
            _query = null;

            _previousActivity = null;
            _activity = activity;
            _state = null;
            _startTime = null;
        }

        /// <summary>
        /// Initializes a new instance of the CallTargetState struct with the method's call information
        /// </summary>
        public CallTargetState(object? finfo, object? starttime, object? arg0, object? arg1, object? arg2, object? arg3, object? arg4, string? backendName, string? query)
        {
            _previousActivity = null;
            _activity = null;
            _state = null;
            _startTime = null;
            _finfo = finfo;
            _starttime = starttime;
            _arg0 = arg0;
            _arg1 = arg1;
            _arg2 = arg2;
            _arg3 = arg3;
            _arg4 = arg4;
            _backendName = backendName;
            _query = query;
        }


        /// <summary>
        /// Initializes a new instance of the CallTargetState struct with an activity and a state
        /// </summary>
        /// <param name="activity">Method's activity</param>
        /// <param name="state">Method's state</param>
        public CallTargetState(System.Diagnostics.Activity? activity, object? state)
        {
            _finfo = null;
            _starttime = null;
            _arg0 = null;
            _arg1 = null;
            _arg2 = null;
            _arg3 = null;
            _arg4 = null;
            _backendName = null;
            _query = null;

            _previousActivity = null;
            _activity = activity;
            _state = state;
            _startTime = null;
        }

        /// <summary>
        /// Initializes a new instance of the CallTargetState struct with an activity, state, and start time
        /// </summary>
        /// <param name="activity">Method's activity</param>
        /// <param name="state">Method's state</param>
        /// <param name="startTime">Method's start time</param>
        public CallTargetState(System.Diagnostics.Activity? activity, object? state, DateTimeOffset? startTime)
        {
            _finfo = null;
            _starttime = null;
            _arg0 = null;
            _arg1 = null;
            _arg2 = null;
            _arg3 = null;
            _arg4 = null;
            _backendName = null;
            _query = null;

            _previousActivity = null;
            _activity = activity;
            _state = state;
            _startTime = startTime;
        }

        /// <summary>
        /// Copies activity, state and start time from state and records previousActivity. The
        /// call-info fields of state are not copied and come out null.
        /// </summary>
        internal CallTargetState(System.Diagnostics.Activity? previousActivity, CallTargetState state)
        {
            _finfo = null;
            _starttime = null;
            _arg0 = null;
            _arg1 = null;
            _arg2 = null;
            _arg3 = null;
            _arg4 = null;
            _backendName = null;
            _query = null;

            _previousActivity = previousActivity;
            _activity = state._activity;
            _state = state._state;
            _startTime = state.StartTime;
        }

        /// <summary>
        /// Gets the current activity
        /// </summary>
        public System.Diagnostics.Activity? Activity => _activity;

        /// <summary>
        /// Gets the current state
        /// </summary>
        public object? State => _state;

        /// <summary>
        /// Gets the current activity start time
        /// </summary>
        public DateTimeOffset? StartTime => _startTime;

        internal System.Diagnostics.Activity? PreviousActivity => _previousActivity;

        /// <summary>
        /// Gets the default struct value
        /// </summary>
        /// <returns>Returns an instance of the CallTargetState struct that represents an CallTargetState with both activity and state set to the default value.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static CallTargetState GetDefault() => default;

        /// <summary>Converts a value to a string.</summary>
        /// <returns>A string.</returns>
        public override string ToString()
        {
            // The text shows previous activity, activity and state only; start time and call-info
            // fields are left out.
            return $"{typeof(CallTargetState).FullName}({_previousActivity}, {_activity}, {_state})";
        }
    }
}

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Attaches continuations to Tasks: one Handle overload runs caller callbacks, and the other
    /// sends two native records for each finished task.
    /// </summary>
    public static class TaskCompletionHandler

    {
        /// <summary>
        /// The three defaults are settable static properties shared by all callers. They only log,
        /// and Handle uses them when a caller passes null.
        /// </summary>
        public static Action<object?> DefaultOnSuccess { get; set; } = result =>
        {
            ProfilerHelper.Log(ConstantParams.WARNING, $"Success: {result}");
        };

        public static Action<Exception> DefaultOnError { get; set; } = ex =>
        {
            ProfilerHelper.Log(ConstantParams.ERROR, $"Error: {ex.Message}");
        };

        public static Action DefaultOnComplete { get; set; } = () =>
        {
            ProfilerHelper.Log(ConstantParams.WARNING, "Completed.");
        };
        /// <summary>
        /// Sends two records for a successful task: eventType 0 with the query, status -1 and
        /// isCallOutDone 0, then eventType 1 with the backend name, status 200, the duration and
        /// isCallOutDone 1. result is not read.
        /// </summary>
        public static void OnSuccess(IntPtr tlsData, ulong finfo,string backendName,ulong threadID,string DBQueryParam,long methodStartTime,int hashCode,long duration, object? result, string query)
        {   
             NativeMethods.SendToNDC_BridgeCore(tlsData,  finfo,  0,  query,  -1,  methodStartTime,  threadID, 0, null,  DBQueryParam,methodStartTime,hashCode);
             NativeMethods.SendToNDC_BridgeCore(tlsData,  finfo,  1,  backendName,  200,  duration,  threadID, 1, null,  DBQueryParam,methodStartTime,hashCode);
        }
        /// <summary>
        /// Same two records as OnSuccess, but both carry status 400 and the duration. The exception
        /// is not read.
        /// </summary>
        public static void OnError(IntPtr tlsData, ulong finfo,string backendName,ulong threadID,string DBQueryParam,long methodStartTime,int hashCode,long duration, Exception ex, string query)
        {   
             NativeMethods.SendToNDC_BridgeCore(tlsData,  finfo,  0,  query,  400,  duration,  threadID, 0, null,  DBQueryParam,methodStartTime,hashCode);
             NativeMethods.SendToNDC_BridgeCore(tlsData,  finfo,  1,  backendName,  400,  duration,  threadID, 1, null,  DBQueryParam,methodStartTime,hashCode);
        }
        /// <summary>
        /// Identical to OnError, so a cancelled task is reported the same way as a failed one.
        /// </summary>
        public static void OnCancelled(IntPtr tlsData, ulong finfo,string backendName,ulong threadID,string DBQueryParam,long methodStartTime,int hashCode,long duration, Exception ex, string query)
        {   
             NativeMethods.SendToNDC_BridgeCore(tlsData,  finfo,  0,  query,  400,  duration,  threadID, 0, null,  DBQueryParam,methodStartTime,hashCode);
             NativeMethods.SendToNDC_BridgeCore(tlsData,  finfo,  1,  backendName,  400,  duration,  threadID, 1, null,  DBQueryParam,methodStartTime,hashCode);
        }

        /// <summary>
        /// Returns the continuation, not task itself. One of onSuccess or onError runs, then
        /// onComplete, and a null callback falls back to its default. If a callback throws,
        /// onComplete is skipped and the returned task faults. ExecuteSynchronously lets the
        /// continuation run on the thread that completes task where possible.
        /// </summary>
        public static Task Handle(Task task,Action? onSuccess = null, Action<Exception>? onError = null,Action? onComplete = null)
        {       
            return task.ContinueWith( t => 
                {
                    // A faulted task holds an AggregateException; its InnerException, the first
                    // inner one, is passed, or the aggregate itself when that is null.
                    if (t.IsFaulted && t.Exception != null)
                    {
                        (onError ?? DefaultOnError)(t.Exception.InnerException ?? t.Exception);
                    }
                    else if (t.IsCanceled)
                    {
                        (onError ?? DefaultOnError)(new TaskCanceledException(t));
                    }
                    else
                    {
                        // With no onSuccess the default gets the fixed text "OK", since a plain
                        // Task has no result value.
                        if (onSuccess != null)
                            onSuccess();
                        else
                            DefaultOnSuccess("OK");
                    }
                     
                    (onComplete ?? DefaultOnComplete)?.Invoke();
                }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// When task finishes, measures the duration with PerfCounter.Duration(methodStartTime) and
        /// routes to OnError, OnCancelled or OnSuccess with the values captured when the
        /// continuation was attached. This overload has no completion step.
        /// </summary>
        public static Task Handle(Task task, IntPtr tlsData, ulong finfo,string backendName,ulong threadID,string DBQueryParam,long methodStartTime,int hashCode,string query)
        {       
            return task.ContinueWith(t => 
                {
                    long duration = PerfCounter.Duration(methodStartTime);
                    if (t.IsFaulted && t.Exception != null)
                    {
                       OnError(tlsData, finfo, backendName,threadID,DBQueryParam,methodStartTime,hashCode,duration, t.Exception.InnerException ?? t.Exception, query);
                    }
                    else if (t.IsCanceled)
                    {
                       OnCancelled(tlsData, finfo, backendName,threadID,DBQueryParam,methodStartTime,hashCode,duration, new TaskCanceledException(t), query);
                    }
                    else
                    {
                        OnSuccess(tlsData, finfo, backendName,threadID,DBQueryParam,methodStartTime,hashCode,duration, "OK", query);
                    }
                }, TaskContinuationOptions.ExecuteSynchronously);
        }
    }
}
