/*
 * Opens a CIM session on the root\cimv2 namespace of a local or remote computer, then checks
 * classes and runs WQL queries through it, turning each instance into a CimRow. Connect must
 * succeed before anything else. It tests the session and disposes it on any failure, so every
 * connection error reaches the caller as a CimConnectException coded AccessDenied or Unreachable.
 * Classify and Describe read the client's error data to pick that code and build a short message.
 * ClassExists and Query rewrap access-denied errors the same way, and Dispose closes the session
 * the instance owns.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using MMI = Microsoft.Management.Infrastructure;
using MMIOpt = Microsoft.Management.Infrastructure.Options;
using MC = Microsoft.Management.Infrastructure.Generic;
using PvsRamHealthCheck.Core.Model;

namespace PvsRamHealthCheck.Core.Cim {
    /// <summary>
    /// Thrown when the CIM session cannot be established. Carries the <see cref="FailureCode"/> of the failure
    /// (unreachable / access-denied).
    /// </summary>
    public sealed class CimConnectException : Exception {
        public FailureCode Code { get; }
        /// <summary>
        /// Code lets callers tell an access-denied failure from an unreachable one without parsing
        /// the message.
        /// </summary>
        public CimConnectException(FailureCode code, string message, Exception inner = null) : base(message, inner) {
            Code = code;
        }
    }

    /// <summary>CIM query backed by the .NET Microsoft.Management.Infrastructure (OMI) client.</summary>
    public sealed class MmiCimQuery : ICimQuery, IDisposable {
        private const string Namespace = @"root\cimv2";
        private readonly MMI.CimSession _session;

        public string ComputerName { get; }
        private MmiCimQuery(string computerName, MMI.CimSession session) { ComputerName = computerName; _session = session; }

        /// <summary>Opens and tests a session; any failure surfaces as <see cref="CimConnectException"/>.</summary>
        public static MmiCimQuery Connect(string computerName, TimeSpan timeout) {
            MMI.CimSession session = null;
            try {
                // Local names get a session created with a null computer name, while remote names
                // get a WS-Man session with the given timeout.
                if (IsLocal(computerName)) {
                    session = MMI.CimSession.Create(null);       // local session
                } else {
                    string endpoint = computerName;
                    var opts = new MMIOpt.WSManSessionOptions { Timeout = timeout };
                    session = MMI.CimSession.Create(endpoint, opts);
                }
                // TestConnection checks the session before it is handed out. On failure, the
                // CimException it reports decides both the code and the message.
                if (!session.TestConnection(out var instance, out var ex))
                    throw new CimConnectException(Classify(ex), Describe(ex) ?? "TestConnection failed", ex);
                instance?.Dispose();
                return new MmiCimQuery(computerName, session);
            } catch (CimConnectException) {
                // Each catch disposes the half-built session before leaving. The
                // CimConnectException thrown just above is rethrown unchanged here, so the general
                // catch below does not rewrap it as Unreachable.
                session?.Dispose(); throw;
            } catch (MMI.CimException ex) {
                session?.Dispose();
                throw new CimConnectException(Classify(ex), Describe(ex), ex);
            } catch (Exception ex) {
                session?.Dispose();
                // Any error that is not a CIM error is reported as Unreachable, with its own
                // message.
                throw new CimConnectException(FailureCode.Unreachable, ex.Message, ex);
            }
        }

        // ---------------- localhost detection ---------------

        internal static bool IsLocal(string computerName) {
            // Null or blank names, localhost, the IPv4 and IPv6 loopback addresses and this
            // machine's own name all count as local. A trailing dot is trimmed first, so
            // "localhost." matches too.
            if (string.IsNullOrWhiteSpace(computerName)) return true;
            string n = computerName.Trim().TrimEnd('.');
            if (n.Length == 0 || n.Equals("localhost", StringComparison.OrdinalIgnoreCase) || n == "127.0.0.1" || n == "::1") return true;

            string machine = Environment.MachineName;
            if (n.Equals(machine, StringComparison.OrdinalIgnoreCase)) return true;

            int dot = n.IndexOf('.');                           // FQDN of this machine
            // A dotted name whose first label is this machine's name is local when it equals the
            // resolved host name, or whenever that host name starts with the machine name and a
            // dot. A failed DNS lookup counts as local. Example: machine PVS01 with host
            // PVS01.example.com makes "pvs01.example.com" local.
            if (dot > 0 && n.Substring(0, dot).Equals(machine, StringComparison.OrdinalIgnoreCase)) {
                try {
                    string host = System.Net.Dns.GetHostEntry("").HostName;
                    return n.Equals(host, StringComparison.OrdinalIgnoreCase) ||
                           host.StartsWith(machine + ".", StringComparison.OrdinalIgnoreCase);
                } catch { return true; }
            }
            // Every other name is remote, including any non-loopback IP address.
            return false;
        }

        // ---------------- error classification ---------------

        // 0x80070005 = E_ACCESSDENIED.  WSMAN_ACCESS_DENIED (2150859012) is WinRM's own code for the
        // same logon failure, which the CIM exception may surface as its error_Code instead, so it is
        // matched too.
        private const uint E_ACCESSDENIED    = 0x80070005;
        private const uint WSMAN_ACCESS_DENIED = 0x80338104;

        // Prefers the Windows error message over the client's own text, keeps its first two sentences
        // and appends the error code where one is known.
        internal static string Describe(MMI.CimException ex) {
            if (ex == null) return null;
            string message = ex.Message;
            try {
                // The Windows message replaces the client text only when it is non-empty. A
                // failure while reading it keeps the client message.
                string winError = ex.ErrorData?.CimInstanceProperties["error_WindowsErrorMessage"]?.Value as string;
                if (!string.IsNullOrEmpty(winError)) message = winError.Trim();
            } catch { }
            // Example: "Access is denied. Check rights. Retry." becomes "Access is denied. Check
            // rights." and then gets " (0x80070005)" appended when that code is found.
            message = FirstSentences(message, 2, 220);
            uint? code = ErrorCode(ex);
            return code == null ? message : message + " (0x" + code.Value.ToString("X8") + ")";
        }

        /// <summary>
        /// Turns line breaks and runs of spaces into single spaces. It then cuts after the
        /// maxSentences-th period that is followed by a space or ends the text, and finally caps
        /// the length.
        /// </summary>
        internal static string FirstSentences(string text, int maxSentences, int maxChars) {
            if (string.IsNullOrEmpty(text)) return text;
            string t = text.Replace("\r", " ").Replace("\n", " ");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            t = t.Trim();

            int sentences = 0; int cut = -1;
            for (int i = 0; i < t.Length; i++) {
                if (t[i] != '.') continue;
                if (i + 1 < t.Length && t[i + 1] != ' ') continue;     // not a sentence end — e.g. "12.5" or C:\x.mof
                if (++sentences == maxSentences) { cut = i + 1; break; }
            }
            if (cut > 0) t = t.Substring(0, cut);
            // The result is never longer than maxChars: at most maxChars−3 characters with
            // trailing spaces trimmed, plus "...". For 220 that is at most 217 characters and the
            // dots. maxChars must be at least 3 for Substring to accept the length.
            if (t.Length > maxChars) t = t.Substring(0, maxChars - 3).TrimEnd() + "...";
            return t;
        }

        /// <summary>
        /// Reads error_Code from the error data first. If that is absent or unreadable, it parses
        /// the hex after "HRESULT 0x" in MessageId, so "HRESULT 0x80070005" gives 0x80070005;
        /// otherwise it returns null.
        /// </summary>
        private static uint? ErrorCode(MMI.CimException ex) {
            try {
                var p = ex.ErrorData?.CimInstanceProperties["error_Code"];
                if (p?.Value != null) return Convert.ToUInt32(p.Value);
            } catch { }
            if (!string.IsNullOrEmpty(ex.MessageId) && ex.MessageId.StartsWith("HRESULT 0x", StringComparison.OrdinalIgnoreCase)
                && uint.TryParse(ex.MessageId.Substring(10), System.Globalization.NumberStyles.HexNumber,
                                 System.Globalization.CultureInfo.InvariantCulture, out uint hr))
                return hr;
            return null;
        }

        internal static FailureCode Classify(MMI.CimException ex) {
            if (ex == null) return FailureCode.Unreachable;
            // Access denied by native error code, or by an access-denied HRESULT / WinRM code.
            if (ex.NativeErrorCode == MMI.NativeErrorCode.AccessDenied) return FailureCode.AccessDenied;
            uint? code = ErrorCode(ex);
            if (code == E_ACCESSDENIED || code == WSMAN_ACCESS_DENIED) return FailureCode.AccessDenied;
            return FailureCode.Unreachable;
        }

        // ---------------- ICimQuery ---------------

        public bool ClassExists(string className) {
            try {
                // A class that GetClass returns counts as existing.
                using (var cls = _session.GetClass(Namespace, className)) return cls != null;
            } catch (MMI.CimException ex) {
                if (Classify(ex) == FailureCode.AccessDenied) throw new CimConnectException(FailureCode.AccessDenied, ex.Message, ex);
                // Any other error than a missing class (a timeout, a dropped host) propagates.
                if (ex.NativeErrorCode != MMI.NativeErrorCode.NotFound && ex.NativeErrorCode != MMI.NativeErrorCode.InvalidClass) throw;
                // Only not-found and invalid-class errors mean absent. Access denied becomes a
                // CimConnectException so callers handle it like a failed connection.
                return false;                                    // WBEM_E_NOT_FOUND — treat as absent
            }
        }

        public IReadOnlyList<CimRow> Query(string className, string wqlWhere = null) {
            // className and wqlWhere are joined into the WQL text as given, and the WHERE clause
            // is added only when wqlWhere is non-empty.
            string q = "SELECT * FROM " + className + (string.IsNullOrEmpty(wqlWhere) ? "" : " WHERE " + wqlWhere);
            var rows = new List<CimRow>();
            try {
                // Each instance is disposed right after its values are copied into a CimRow. Only
                // access-denied errors are rewrapped, and when any error escapes, the rows
                // gathered so far are dropped.
                foreach (var inst in _session.QueryInstances(Namespace, "WQL", q))
                    using (inst) rows.Add(ToRow(inst));
            } catch (MMI.CimException ex) when (Classify(ex) == FailureCode.AccessDenied) {
                throw new CimConnectException(FailureCode.AccessDenied, ex.Message, ex);
            }
            return rows;
        }

        /// <summary>Flattens an instance into a case-insensitive dictionary of name → value, recursing into embedded instances.</summary>
        private static CimRow ToRow(MMI.CimInstance inst) {
            var row = new CimRow();
            foreach (MMI.CimProperty p in inst.CimInstanceProperties) {
                var v = p.Value;
                // An embedded instance becomes a nested CimRow, read back with GetRow. Every other
                // value, arrays included, is stored as the client returned it.
                if (v is MMI.CimInstance ci) { row[p.Name] = ToRow(ci); continue; }   // embedded CimInstance property
                row[p.Name] = v;
            }
            return row;
        }

        public void Dispose() => _session.Dispose();
    }
}
