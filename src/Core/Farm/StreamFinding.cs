/*
 * Holds one streaming finding: its code, arguments and critical flag.
 */
namespace PvsRamHealthCheck.Core.Farm
{
    public sealed class StreamFinding
    {
        public StreamFindingCode Code;
        public string[] Args;
        public bool Critical;
    }
}
