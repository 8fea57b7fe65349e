// Stand-in for the Windows CIM client (Microsoft.Management.Infrastructure): the error a session
// raises, with the members the program reads.
using System;

namespace Microsoft.Management.Infrastructure
{
    public enum NativeErrorCode
    {
        Failed = 1,
        AccessDenied = 2,
        InvalidClass = 5,
        NotFound = 6,
        InvalidQuery = 15,
    }

    public class CimException : Exception
    {
        public CimException(NativeErrorCode code, string message) : base(message) { NativeErrorCode = code; }

        public NativeErrorCode NativeErrorCode { get; }
        /// <summary>The error instance; this stand-in has none.</summary>
        public CimInstance ErrorData => null;
        public string MessageId => null;
    }
}

namespace Microsoft.Management.Infrastructure.Options
{
    public class WSManSessionOptions
    {
        public TimeSpan Timeout { get; set; }
    }
}
