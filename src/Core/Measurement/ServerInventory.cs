/*
 * Reads each server's total physical memory over CIM, apart from any measurement window. MemoryOf
 * connects through the injected function, which defaults to MmiCimQuery.Connect with a 15-second
 * timeout. It takes TotalPhysicalMemory from the first Win32_ComputerSystem row and reports every
 * failure as text in ServerMemory.Failure instead of throwing. MemoryOfAsync runs MemoryOf for one
 * host at a time on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PvsRamHealthCheck.Core.Cim;

namespace PvsRamHealthCheck.Core.Measurement
{
    /// <summary>Total physical memory of one server; unknown is not absent.</summary>
    public sealed class ServerMemory
    {
        public string ComputerName;
        public ulong TotalPhysicalMemory;     // 0 = not read
        /// <summary>
        /// False both when the read failed and when the property was missing or zero.
        /// </summary>
        public bool Known => TotalPhysicalMemory > 0;
        public string Failure = "";
    }

    /// <summary>
    /// Reads server memory size over CIM, outside a measurement window.
    /// </summary>
    public sealed class ServerInventory
    {
        private readonly Func<string, TimeSpan, ICimQuery> _connect;

        public ServerInventory(Func<string, TimeSpan, ICimQuery> connect = null)
        {
            _connect = connect ?? ((name, timeout) => MmiCimQuery.Connect(name, timeout));
        }

        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

        /// <summary>
        /// Win32_ComputerSystem.TotalPhysicalMemory on one host.
        /// </summary>
        public ServerMemory MemoryOf(string computerName, TimeSpan? timeout = null)
        {
            var r = new ServerMemory { ComputerName = computerName };
            try
            {
                using (var q = _connect(computerName, timeout ?? DefaultTimeout))
                {
                    foreach (var row in q.Query("Win32_ComputerSystem", null))
                    {
                        // Only the first row counts. A missing value becomes 0, which the next
                        // check turns into a failure.
                        r.TotalPhysicalMemory = row.TryGetUInt64("TotalPhysicalMemory") ?? 0;
                        break;
                    }
                    if (!r.Known) r.Failure = "Win32_ComputerSystem";
                }
            }
            catch (CimConnectException ex) { r.Failure = ex.Message; }
            catch (Exception ex) { r.Failure = ex.Message; }
            return r;
        }

        /// <summary>The servers one after another.</summary>
        public async Task<List<ServerMemory>> MemoryOfAsync(IEnumerable<string> computerNames, CancellationToken token = default)
        {
            var list = new List<ServerMemory>();
            // A null name list gives an empty result list.
            foreach (var name in computerNames ?? new string[0])
            {
                // Cancellation is checked only between hosts. MemoryOf takes no token, so a host
                // already being queried runs to the end.
                token.ThrowIfCancellationRequested();
                list.Add(await Task.Run(() => MemoryOf(name), token).ConfigureAwait(false));
            }
            return list;
        }
    }
}
