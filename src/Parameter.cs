using System.Security;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Used to define a parameter of any type
    /// </summary>
    public struct Parameter
    {
        /// <summary>
        /// Holds either an object reference or a raw 64-bit value.
        /// </summary>
        public object obj;
        public ulong uint64val;
    }
}
