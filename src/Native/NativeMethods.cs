/*
 * Declares the managed entry points into the native ILRewriteProfiler library through P/Invoke,
 * every one using the Cdecl convention, together with the callback delegate types native code
 * calls back through and the integer enums used alongside them. Many calls take an opaque IntPtr
 * tlsData handle, such as the one getTlsData_Bridge returns, and pass it back to native code
 * unchanged; several also identify a function by a ulong finfo value. Strings marked LPStr are
 * copied to native code as single-byte, null-terminated text for the length of each call. IntPtr
 * results are raw native pointers, so text results must be converted, for example with
 * Marshal.PtrToStringAnsi, before managed code can use them.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace ILRewriteProfilerHelper.Native
{
    /// <summary>
    /// Interop definitions.
    /// Defines static methods that will be exposed by the NativeMethods class when the module is loaded.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// Process-wide mutable static with no locking and no use inside this class, so threads
        /// that write it have to coordinate among themselves.
        /// </summary>
        public static int metricFlag;

        /// <summary>
        /// Returns a plain int rather than a marshaled bool, so callers see exactly the integer the
        /// native side returns for the function identified by finfo.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "isCallOut")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int isCallOut([In] ulong finfo);

        /// <summary>
        /// The method name is copied to native code as single-byte text; a null string marshals as
        /// a null pointer.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getArgsPosForCustomLog")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int getArgsPosForCustomLog([In, MarshalAs(UnmanagedType.LPStr)] string methodName);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getpropogationheader_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr getpropogationheader_Bridge([In] IntPtr tlsData);

        /// <summary>
        /// A bool return with no MarshalAs is marshaled as a 4-byte Win32 BOOL, so the native side
        /// must return a 4-byte integer where nonzero means true.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendStackTraceData")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern bool SendStackTraceData([In, MarshalAs(UnmanagedType.LPStr)] string stacktrace);

        /// <summary>
        /// The result is a native pointer, not a managed string; reading it as text needs Marshal
        /// conversion.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getName")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr getName([In] ulong finfo);

        /// <summary>
        /// A null backendName reaches native code as a null pointer, not as an empty string.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getCallOutInfoHeader")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr getCallOutInfoHeader([In] IntPtr tlsData, [In, MarshalAs(UnmanagedType.LPStr)] string backendName);

        //For Core App to generate cookies
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "startFP_BridgeCore")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr startFP_BridgeCore(
           [MarshalAs(UnmanagedType.LPStr)] string fpStr,
           [MarshalAs(UnmanagedType.LPStr)] string urlStr,
           [MarshalAs(UnmanagedType.LPStr)] string btStr,
           [MarshalAs(UnmanagedType.LPStr)] string NDCookie,
           [MarshalAs(UnmanagedType.LPStr)] string NVCookie,
           [MarshalAs(UnmanagedType.LPStr)] string corrId,
           long qtime, // input: Queue time - Note: Marshal started failing on long with _stdcall
           long startTime, // input: start Time - Note: Marshal started failing on long with _stdcall
           ref int inandout
        );

        /// <summary>
        /// Takes no arguments, so the returned pointer cannot depend on any per-request tlsData.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getBTHeaderName_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr getBTHeaderName_Bridge();

        /// <summary>
        /// Both the finfo and fpEndTime values cross as 64-bit integers, while statusCode is a
        /// 32-bit int.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "endFP_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr endFP_Bridge([In] IntPtr tlsData, [In] ulong finfo, int statusCode, long fpEndTime);

        /// <summary>
        /// Returns an int setting read from native code; no handle is needed, so the value is the
        /// same for all requests.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "get_configBEName")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int get_configBEName();

        /// <summary>
        /// Arguments are matched to the native function purely by position under Cdecl, so the
        /// order and types here must stay identical to the native signature. The ref int inandout
        /// passes a pointer to a managed int that native code can read and overwrite, and hashCode
        /// is an int like the one the callout classes compute.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendToNDC_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr SendToNDC_Bridge([In] IntPtr tlsData, [In] ulong finfo, int eventType,
            [MarshalAs(UnmanagedType.LPStr)] string urlStr, int statuscode, long methodWallTime, ulong threadId, int isCallOutDone,
            [MarshalAs(UnmanagedType.LPStr)] string RequestNotificationPhase, [MarshalAs(UnmanagedType.LPStr)] string DBQueryParam,
            long methodStartTime, [MarshalAs(UnmanagedType.LPStr)] string backendName, ref int inandout, int callout, int hashCode);

        /// <summary>
        /// Takes the same leading arguments as SendToNDC_Bridge but has no backendName, inandout or
        /// callout parameters, ending with methodStartTime and hashCode instead.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SendToNDC_BridgeCore")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr SendToNDC_BridgeCore([In] IntPtr tlsData,
           [In] ulong finfo, int eventType,
           [MarshalAs(UnmanagedType.LPStr)] string urlStr, int statuscode, long methodWallTime,
           ulong threadId, int isCallOutDone,
           [MarshalAs(UnmanagedType.LPStr)] string RequestNotificationPhase,
           [MarshalAs(UnmanagedType.LPStr)] string DBQueryParam, //args3 and args4
           long methodStartTime,
           int hashCode);

        /// <summary>
        /// The level is an int, so callers pass a cast enum value; (int)LogLevel.INFO sends 1 and
        /// (int)LogLevel.ERROR sends 0.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint ="Log")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern void Log(int level,
            [In, MarshalAs(UnmanagedType.LPStr)] string logStr,
            [In, MarshalAs(UnmanagedType.LPStr)] string file,
            [In] int line, [In, MarshalAs(UnmanagedType.LPStr)] string funcName);

        /// <summary>
        /// The returned int lines up with the LogLevel numbering, 0 for ERROR up to 4 for
        /// COMMENTRY.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getLogLevel")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int getLogLevel();

        /// <summary>
        /// Reads a per-request int through the tlsData handle rather than a global setting.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getEndfpFlag")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int getEndfpFlag([In] IntPtr tlsData);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "freeTLSData")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern void freeTLSData([In] IntPtr tlsData);

        //Session cookie generation
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getNDSessionCookieName_Bridge")]
        public static extern IntPtr getNDSessionCookieName_Bridge();

        /// <summary>
        /// Returns a native pointer to text; like the other IntPtr results it must be converted
        /// before use.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getNVSessionCookieName_Bridge")]
        public static extern IntPtr getNVSessionCookieName_Bridge();

        /// <summary>
        /// Unlike the two name getters, this one depends on the request handle and a status code.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getNDSessionCookie_Bridge")]
        public static extern IntPtr getNDSessionCookie_Bridge([In] IntPtr tlsData, int statusCode);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "freePtr_Bridge")]
        public static extern void freePtr_Bridge([In] IntPtr ptr);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getCustomHeader_Bridge")]
        public static extern IntPtr getCustomHeader_Bridge([In] IntPtr tlsData);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getCorrelationIdHeaderBridge")]
        public static extern IntPtr getCorrelationIdHeaderBridge();

        /// <summary>
        /// Both buffer and type are copied to native code as single-byte text for the duration of
        /// the call only.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "CaptureHttpReqRespHeaders")]
        public static extern void CaptureHttpReqRespHeaders([In] IntPtr tlsData,
            [MarshalAs(UnmanagedType.LPStr)] string buffer, [MarshalAs(UnmanagedType.LPStr)] string type, int statusCode);

        /// <summary>
        /// Returns an int switch; managed code compares it with integers since no bool marshaling
        /// is involved.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getHttpReqCaptureFlag")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int getHttpReqCaptureFlag();

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getHttpRespCaptureFlag")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int getHttpRespCaptureFlag();

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "enableNFNDFlag")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int enableNFNDFlag();

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "enableNVNDFlag")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int enableNVNDFlag();

        /// <summary>
        /// Returns an int read from native code with no arguments.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "enableDBBackendName_Bidge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int enableDBBackendName_Bidge();

        /// <summary>
        /// Takes the request handle and returns a native pointer that callers must convert before
        /// reading as text.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "NDNF_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr NDNF_Bridge([In] IntPtr tlsData);

        /// <summary>
        /// Passes a handle into native code; getTlsData_Bridge is the matching read of such a
        /// handle.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "setTlsData_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern void setTlsData_Bridge([In] IntPtr tlsData);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getTlsData_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern IntPtr getTlsData_Bridge();

        /// <summary>
        /// Sends a log line tied to a specific request handle, unlike Log, which takes a level,
        /// file, line and function name.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "dumpLogMessage_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern void dumpLogMessage_Bridge([In] IntPtr tlsData, [In, MarshalAs(UnmanagedType.LPStr)] string logMessage);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "SetenableNDNFDataTransferForPH")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int SetenableNDNFDataTransferForPH();

        /// <summary>
        /// Nine arguments matched by position, with lineNumber as the only integer among them, so
        /// swapping any two string arguments compiles but sends the wrong text to each native slot.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sendStackTraceDetails")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern void sendStackTraceDetails(
                                    [In] IntPtr tlsData,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string stackTrace,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string filerName,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string className,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string throwingClassName,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string message,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string throwingmethodName,
                                    [In] int lineNumber,
                                    [In, MarshalAs(UnmanagedType.LPStr)] string ExceptionCause);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "enableStackTraceFromPH_Bridge")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int enableStackTraceFromPH_Bridge();

        //callback function to recieve list(array) of filters for: AgentDiscovery
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void ADNativeCallback(IntPtr methodFiltersPtr, IntPtr classFiltersPtr, int methodCount, int classCount);

        /// <summary>
        /// Native code keeps only a function pointer, so managed code must hold a reference to the
        /// delegate passed here for as long as native code may call it; otherwise the garbage
        /// collector can collect it and a later callback fails.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "register_ADcallback")]
        public static extern void register_ADcallback(NativeMethods.ADNativeCallback callback);

        /// <summary>
        /// Native code calls this with a single int interval argument; the same lifetime rule as
        /// for ADNativeCallback applies to instances registered below.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MonitorNativeCallback(int interval);

        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "register_Monitorcallback")]
        public static extern void register_Monitorcallback(NativeMethods.MonitorNativeCallback callback);

        /// <summary>
        /// The string has no MarshalAs, so it uses the default DllImport character set, which is
        /// ANSI, matching the LPStr strings elsewhere.
        /// </summary>
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "handleMessageForDiscovery")]
        public static extern void handleMessageForDiscovery(string discover_list);

        //Garbage collection reports through shared memory.
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "sendGCReport")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern void sendGCReport(int id, string GC_report); //reports through shared memory.

        //get the seg/min report interval
        [DllImport("ILRewriteProfiler", CallingConvention = CallingConvention.Cdecl, EntryPoint = "getNDMonitorInterval")]
        [SuppressUnmanagedCodeSecurity]
        [SecuritySafeCritical]
        public static extern int getNDMonitorInterval();
    }
}

/// <summary>
/// Event type values used when sending to agent
/// </summary>
internal enum CommunicationEventType
{
    /// <summary>
    /// Values are explicit, so each member keeps its integer even if members are reordered.
    /// </summary>
    ENTRY = 0,
    LEAVE = 1,
    EXPTHROWN = 2,
    EXPCATCH = 3
}

/// <summary>
/// Members have implicit values counting up from ERROR = 0, so INFO is 1, DEBUG 2, INFO_2 3 and
/// COMMENTRY 4; inserting a member shifts every value after it.
/// </summary>
internal enum LogLevel
{
    ERROR = 0,      /* Only error events  IMP */
    INFO,           /* All errors and basic/*important events) */
    DEBUG,          /* All events occuring in the system */
    INFO_2,         /* More debug information */
    COMMENTRY,      /* Continuous Monitoring messages */
}

/// <summary>
/// Values are explicit and not in declaration order, so comparisons must use the values, not the
/// member position; COSMOS_DB is 36 though it is declared last after ORACLE at 28.
/// </summary>
internal enum callouts
{
    HTTP_ENTRY = 35,
    HTTP_CALLOUT = 3,
    TX_EXIT = 4,
    ASYNC_CALL = 5,
    CUSTOM_ENTRY = 6,
    CUSTOM_CALLOUT = 8,
    MSSQL_CALLOUT = 10, //C#callout name is "MSSQL_CALLOUT in NetCommon.h"
    RABBITMQ_CALLOUT = 13,
    /// <summary>
    /// MONGO_DB is 15, while COSMOS_DB, declared further down, is 36.
    /// </summary>
    MONGO_DB = 15,
    REDIS = 16,
    MYSQL_CALLOUT = 29,
    PG = 20,
    /// <summary>
    /// MEMCACHED and ASYNC_CALL both equal 5, so a switch cannot list both as separate cases, and
    /// converting 5 back to a name yields only one of them.
    /// </summary>
    MEMCACHED = 5,
    ODBC = 31,
    CASSANDRA_CALLOUT = 9,
    SQLITE = 32,
    DB2_CALLOUT = 33,
    ORACLE = 28,
    CUSTOM_LOG = 83,
    MOVENEXT_METHOD = 100,
    COSMOS_DB = 36
}
