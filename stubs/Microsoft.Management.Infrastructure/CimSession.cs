// Stand-in for the Windows CIM client (Microsoft.Management.Infrastructure): only the members the
// program calls. A session to this machine (local, or a name that resolves to a loopback or own
// address) answers from LocalMachine; any other name fails to connect, as an unreachable server does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Management.Infrastructure.Options;

namespace Microsoft.Management.Infrastructure
{
    public sealed class CimSession : IDisposable
    {
        private static readonly Regex Wql = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'([^']*)')?\s*$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        private readonly string _computerName;
        private readonly TimeSpan _timeout;

        private CimSession(string computerName, TimeSpan timeout) { _computerName = computerName; _timeout = timeout; }

        /// <summary>A session to this machine.</summary>
        public static CimSession Create(string computerName) => new CimSession(computerName, TimeSpan.FromSeconds(30));

        public static CimSession Create(string computerName, WSManSessionOptions options) =>
            new CimSession(computerName, options?.Timeout ?? TimeSpan.FromSeconds(30));

        public bool TestConnection(out CimInstance instance, out CimException exception)
        {
            instance = null;
            exception = null;
            if (IsThisMachine())
            {
                instance = LocalMachine.Query("Win32_ComputerSystem").First();
                return true;
            }
            exception = new CimException(NativeErrorCode.Failed,
                "The client cannot connect to the destination specified in the request. " + _computerName + " does not answer.");
            return false;
        }

        /// <summary>
        /// This stub returns an empty CimClass with no schema, unlike the real GetClass, which
        /// returns the class definition.
        /// </summary>
        public CimClass GetClass(string namespaceName, string className)
        {
            if (!LocalMachine.HasClass(className)) throw new CimException(NativeErrorCode.NotFound, "Not found: " + className);
            return new CimClass();
        }

        /// <summary>
        /// This stub ignores the namespace and dialect and accepts only SELECT * FROM a class, with
        /// at most one WHERE property = 'text' test. The real client passes any WQL query on to the
        /// server.
        /// </summary>
        public IEnumerable<CimInstance> QueryInstances(string namespaceName, string queryDialect, string queryExpression)
        {
            var m = Wql.Match(queryExpression ?? "");
            if (!m.Success) throw new CimException(NativeErrorCode.InvalidQuery, "Invalid query: " + queryExpression);
            if (!LocalMachine.HasClass(m.Groups[1].Value)) throw new CimException(NativeErrorCode.InvalidClass, "Invalid class: " + m.Groups[1].Value);
            var rows = LocalMachine.Query(m.Groups[1].Value);
            if (!m.Groups[2].Success) return rows;
            return rows.Where(r => string.Equals(r.CimInstanceProperties[m.Groups[2].Value]?.Value as string, m.Groups[3].Value,
                StringComparison.OrdinalIgnoreCase)).ToList();
        }

        // The local session, or a name that resolves (within the timeout) to a loopback or own address.
        private bool IsThisMachine()
        {
            if (string.IsNullOrWhiteSpace(_computerName)) return true;
            var lookup = Task.Run(() => Dns.GetHostAddresses(_computerName.Trim().TrimEnd('.')));
            try
            {
                if (!lookup.Wait(_timeout)) return false;
            }
            catch (AggregateException) { return false; }
            var own = NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses).Select(a => a.Address).ToList();
            return lookup.Result.Any(a => IPAddress.IsLoopback(a) || own.Contains(a));
        }

        public void Dispose() { }
    }

    public sealed class CimClass : IDisposable
    {
        public void Dispose() { }
    }
}
