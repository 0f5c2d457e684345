using System;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// Thrown into the application for a fault that the agent injects.
    /// </summary>
    public class HavocException : Exception
    {
        public HavocException(string message) : base(message)
        {
        }
    }
}
