namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Levels given to ProfilerHelper.Log; they are the LogLevel numbers of the native side.
    /// </summary>
    internal static class ConstantParams
    {
        public const int ERROR = (int)LogLevel.ERROR;
        public const int WARNING = (int)LogLevel.INFO;
        public const int DEBUG_TRACE = (int)LogLevel.DEBUG;
    }

    /// <summary>
    /// Event types sent with the SendToNDC calls. A fault end closes the span, with status 503.
    /// </summary>
    internal static class QUALATRAProfilerInterface
    {
        public const int PROGRESS_START = (int)CommunicationEventType.ENTRY;
        public const int PROGRESS_FAULT_END = (int)CommunicationEventType.LEAVE;
    }
}
