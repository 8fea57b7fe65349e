/*
 * Describes a disposable CIM connection to one computer that can test whether a class exists and
 * fetch its rows, optionally filtered with WQL.
 */
using System.Collections.Generic;

namespace PvsRamHealthCheck.Core.Cim {
    /// <summary>
    /// Read-only CIM/WMI access.
    /// </summary>
    public interface ICimQuery : System.IDisposable {
        string ComputerName { get; }
        bool ClassExists(string className);
        IReadOnlyList<CimRow> Query(string className, string wqlWhere = null);
    }
}
