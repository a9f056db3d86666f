/*
 * Finds processes that hold outside network connections and records them in shared collections on
 * SEBSettings. It reads the system's IPv4 TCP table through a native helper and parses netstat
 * output. Connections to whitelisted addresses, ports not on the block list, loopback traffic and
 * whitelisted processes are filtered out. The counting methods add per-name connection counts and
 * process ids. getBlocklistedPortProcesses fills the name, path and name-with-port collections
 * instead. Every method adds to the SEBSettings collections and none clears them, so results from
 * repeated calls build up.
 */
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SebWindowsClient.ProcessUtils
{
    class TcpUdpProcesses
    {
        /// <summary>
        /// Returns false without logging when the id no longer matches a running process. Any other
        /// exception is logged and also gives false, so callers only need to check the bool.
        /// </summary>
        private static bool TryGetProcessById(int processId, out Process process)
        {
            process = null;

            try
            {
                process = Process.GetProcessById(processId);
                return process != null;
            }
            catch (ArgumentException)
            {
                return false;
            }
            catch (Exception e)
            {
                Logger.AddError("Error in get process by id", null, e);
                return false;
            }
        }

        /// <summary>
        /// Each matching connection adds 1 to its process name's count in
        /// sustainedConnectionEntries and records the process id once. A TCP-table pass runs first,
        /// then a netstat pass, so one connection can be counted by both.
        /// </summary>
        public void getTcpUdpProcesses()
        {
            TcpTable allTcpConnectionsTable = ManagedIpHelper.GetExtendedTcpTable(true);
            string process_name = null;
            Process process;
            Logger.AddInformation("started get tcpudp processes");

            foreach (TcpRow tcpRow in allTcpConnectionsTable)
            {
                process_name = null;
                if (SEBSettings.whiteListedIPAddresses.Contains(tcpRow.RemoteEndPoint.Address.ToString()))
                    continue;
                // If reading the block list throws, the error is logged and the row is not
                // skipped. The row then goes on to the process checks as if its port were blocked.
                try
                {
                    if (!SEBSettings.blockListedPorts.Contains(tcpRow.RemoteEndPoint.Port.ToString()))
                        continue;
                }
                catch (Exception e)
                {
                    Logger.AddError("Error in  tcp udp process blockListedPorts", null, e);
                }

                if (TryGetProcessById(tcpRow.ProcessId, out process))
                {
                    if (!tcpRow.RemoteEndPoint.Address.ToString().Contains("127.0.0.1") && !tcpRow.LocalEndPoint.Address.ToString().Contains("127.0.0.1"))
                    {
                        process_name = process.ProcessName;
                        var process_name_lower = process_name.ToLowerInvariant();
                        // The whitelist is compared against the lower-case name, so its entries
                        // must be lower case to match.
                        if (!SEBSettings.whiteListedProcess.Contains(process_name_lower))
                        {
                            if (!string.IsNullOrEmpty(process_name))
                            { 
                                if (SEBSettings.sustainedConnectionEntries.ContainsKey(
                                    process_name))
                                {
                                    SEBSettings.sustainedConnectionEntries[
                                        process_name] = SEBSettings.sustainedConnectionEntries[process_name] + 1;
                                }
                                else
                                {
                                    SEBSettings.sustainedConnectionEntries[
                                        process_name] = 1;
                                }
                            }
                            if (!SEBSettings.sustainedProcessIds.Contains(process.Id))
                            {
                                SEBSettings.sustainedProcessIds.Add(process.Id);
                            }

                        }
                    }
                }
            }

            // The netstat results are already filtered by GetNetStatPorts, so each entry is
            // counted here without repeating those checks.
            var ports = ListAllPorts.GetNetStatPorts();
            if (ports.Count > 0)
            {
                foreach (var port in ports)
                {
                    if (!string.IsNullOrEmpty(port.process_name))
                    {
                        if (SEBSettings.sustainedConnectionEntries.ContainsKey(
                            port.process_name))
                        {
                            SEBSettings.sustainedConnectionEntries[
                                port.process_name] = SEBSettings.sustainedConnectionEntries[port.process_name] + 1;
                        }
                        else
                        {
                            SEBSettings.sustainedConnectionEntries[
                                port.process_name] = 1;
                        }
                        if (!SEBSettings.sustainedProcessIds.Contains(port.processId))
                        {
                            SEBSettings.sustainedProcessIds.Add(port.processId);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Works the same as getTcpUdpProcesses, except the second pass uses a port list that the
        /// caller got from GetNetStatPorts earlier. This avoids running netstat again; a null or
        /// empty list skips that pass.
        /// </summary>
        public void getTcpUdpProcessesWithCache(List<Port> cachedPorts)
        {
            TcpTable allTcpConnectionsTable = ManagedIpHelper.GetExtendedTcpTable(true);

            string process_name = null;
            Process process;


            foreach (TcpRow tcpRow in allTcpConnectionsTable)
            {
                process_name = null;
                if (SEBSettings.whiteListedIPAddresses.Contains(tcpRow.RemoteEndPoint.Address.ToString()))
                    continue;
                try
                {
                    if (!SEBSettings.blockListedPorts.Contains(tcpRow.RemoteEndPoint.Port.ToString()))
                        continue;
                }
                catch (Exception e)
                {
                    Logger.AddError("Error in  tcp udp process blockListedPorts", null, e);
                }

                if (TryGetProcessById(tcpRow.ProcessId, out process))
                {
                    if (!tcpRow.RemoteEndPoint.Address.ToString().Contains("127.0.0.1") && !tcpRow.LocalEndPoint.Address.ToString().Contains("127.0.0.1"))
                    {
                        process_name = process.ProcessName;
                        var process_name_lower = process_name.ToLowerInvariant();

                        if (!SEBSettings.whiteListedProcess.Contains(process_name_lower))
                        {
                            if (!string.IsNullOrEmpty(process_name))
                            {

                                if (SEBSettings.sustainedConnectionEntries.ContainsKey(
                                    process_name))
                                {
                                    SEBSettings.sustainedConnectionEntries[
                                        process_name] = SEBSettings.sustainedConnectionEntries[process_name] + 1;
                                }
                                else
                                {
                                    SEBSettings.sustainedConnectionEntries[
                                        process_name] = 1;
                                }
                            }
                            if (!SEBSettings.sustainedProcessIds.Contains(process.Id))
                            {
                                SEBSettings.sustainedProcessIds.Add(process.Id);
                            }
                        }
                    }
                }
            }


            if (cachedPorts != null && cachedPorts.Count > 0)
            {

                foreach (var port in cachedPorts)
                {
                    if (!string.IsNullOrEmpty(port.process_name))
                    {
                        if (SEBSettings.sustainedConnectionEntries.ContainsKey(
                            port.process_name))
                        {
                            SEBSettings.sustainedConnectionEntries[
                                port.process_name] = SEBSettings.sustainedConnectionEntries[port.process_name] + 1;
                        }
                        else
                        {
                            SEBSettings.sustainedConnectionEntries[
                                port.process_name] = 1;
                        }
                        if (!SEBSettings.sustainedProcessIds.Contains(port.processId))
                        {
                            SEBSettings.sustainedProcessIds.Add(port.processId);
                        }
                    }
                }
            }

        }



        /// <summary>
        /// Each new process name that has a connection on a blocked remote port is recorded once in
        /// sustainedProcessNames and in sustainedProcessNamesWithPort as "name:port". Processes
        /// whose ids are new also get entries in highDataProcessNames and highDataProcessPaths.
        /// Connections counts are not kept.
        /// </summary>
        public void getBlocklistedPortProcesses()
        {
            TcpTable allTcpConnectionsTable = ManagedIpHelper.GetExtendedTcpTable(true);

            string process_name = null;
            string process_path = null;

            foreach (TcpRow tcpRow in allTcpConnectionsTable)
            {
                if (SEBSettings.whiteListedIPAddresses.Contains(tcpRow.RemoteEndPoint.Address.ToString()))
                    continue;

                // When the block list is null or empty, no port filter applies and every
                // non-whitelisted connection is considered. The counting methods do not treat an
                // empty list this way.
                if (SEBSettings.blockListedPorts != null && SEBSettings.blockListedPorts.Count > 0)
                {
                    if (!SEBSettings.blockListedPorts.Contains(tcpRow.RemoteEndPoint.Port.ToString()))
                        continue;
                }

                Process process = null;

                if (TryGetProcessById(tcpRow.ProcessId, out process))
                {
                    process_name = process.ProcessName;

                    if (process_name == null)
                    {
                        process_name = GetExecutableProcessName(process);
                    }

                    process_path = ProcessExecutablePath(process);


                    // A process is skipped if it is whitelisted or already in the strict
                    // prohibited list, checked with both its original and lower-case name. It is
                    // also skipped for loopback traffic, an empty name, or a name recorded
                    // earlier. Because sustainedProcessNames is checked, a name is recorded only
                    // once across all calls.
                    if (!SEBSettings.whiteListedProcess.Contains(process_name.ToLower()) 
                        && !SEBSettings.prohibitedProcessesDefaultStrict.Contains(process.ProcessName)
                        && !SEBSettings.prohibitedProcessesDefaultStrict.Contains(process.ProcessName.ToLower())
                        && !tcpRow.RemoteEndPoint.Address.ToString().Contains("127.0.0.1")
                        && !tcpRow.LocalEndPoint.Address.ToString().Contains("127.0.0.1")
                        && !string.IsNullOrEmpty(process_name)
                        && !SEBSettings.sustainedProcessNames.Contains(process_name))
                    {

                        // The id check means each process id is added to the two high-data
                        // collections at most once. highDataProcessNames pairs the id with the
                        // name, and highDataProcessPaths pairs the lower-case name with the
                        // executable path.
                        if (!SEBSettings.sustainedProcessIds.Contains(process.Id))
                        {
                            SEBSettings.sustainedProcessIds.Add(process.Id);
                            SEBSettings.highDataProcessNames.Add(process.Id, process_name);
                            SEBSettings.highDataProcessPaths.Add(process_name.ToLower(), process_path);
                        }

                        SEBSettings.sustainedProcessNames.Add(process_name);
                        // Here the suffix is the remote port of the connection, such as
                        // "name:443".
                        SEBSettings.sustainedProcessNamesWithPort.Add(process_name + ":" + tcpRow.RemoteEndPoint.Port.ToString());
                    }
                    }
                }
            

            // In this netstat pass, only names not already recorded are added. The port suffix
            // here is port_number, which is the local port taken from netstat's local address
            // column. High-data entries are not written in this pass.
            var ports = ListAllPorts.GetNetStatPorts();
            if (ports.Count > 0)
            {
                foreach (var port in ports)
                {
                    if (!string.IsNullOrEmpty(port.process_name))
                    {
                        if (!SEBSettings.sustainedProcessNames.Contains(port.process_name))
                        {
                            if (!SEBSettings.sustainedProcessIds.Contains(port.processId))
                            {
                                SEBSettings.sustainedProcessIds.Add(port.processId);
                            }

                            SEBSettings.sustainedProcessNames.Add(port.process_name);
                            SEBSettings.sustainedProcessNamesWithPort.Add(port.process_name + ":" + port.port_number);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Tries MainModule.FileName first. Reading it can throw for processes the caller may not
        /// inspect. On an exception, it searches WMI's Win32_Process list for a row with the same
        /// ProcessID. It returns an empty string when no path is found.
        /// </summary>
        public String ProcessExecutablePath(Process process)
        {
            string path_executable = null;
            try
            {
                path_executable = process.MainModule.FileName;
                if (path_executable!=null)
                {
                    return path_executable;
                }
            }
            catch
            {
                if (path_executable!=null)
                {
                    return path_executable;
                }
                else
                {
                    // The query lists every process, and the loop stops at the first row whose
                    // ProcessID text equals this process's id. Rows without an ExecutablePath are
                    // ignored.
                    var searcher = new ManagementObjectSearcher("SELECT ExecutablePath, ProcessID,Name FROM Win32_Process");

                    foreach (ManagementObject item in searcher.Get())
                    {
                        object id = item["ProcessID"];
                        object path = item["ExecutablePath"];
                        if (path != null)
                        {
                            if (id.ToString() == process.Id.ToString())
                            {
                                return path.ToString();
                            }
                        }
                    }
                }
            }

                // Also reached when FileName returns null without throwing. In that case WMI is
                // not queried.
                return "";
        }


        /// <summary>
        /// Uses Process.ProcessName when it is set. Otherwise it falls back to the Name column of
        /// the matching Win32_Process row. It returns an empty string if nothing matches.
        /// </summary>
        public string GetExecutableProcessName(Process process)
        {
            string name = process.ProcessName;

            if (name!=null)
            {
                return name;
            }
            else
            {
                var searcher = new ManagementObjectSearcher("SELECT ProcessID,Name FROM Win32_Process");

                foreach (ManagementObject item in searcher.Get())
                {
                    object id = item["ProcessID"];
                    object processName = item["Name"];
                    if (processName != null)
                    {
                        if (id.ToString() == process.Id.ToString())
                        {
                            return processName.ToString();
                        }
                    }
                }
            }

            return "";
        }

    }
    /// <summary>
    /// Wraps the rows built by ManagedIpHelper so that callers can foreach over them directly. It
    /// holds the given sequence without copying it.
    /// </summary>
    public class TcpTable : IEnumerable<TcpRow>
    {
        private IEnumerable<TcpRow> tcpRows;

        public TcpTable(IEnumerable<TcpRow> tcpRows)
        {
            this.tcpRows = tcpRows;
        }

        public IEnumerable<TcpRow> Rows
        {
            get { return tcpRows; }
        }

        public IEnumerator<TcpRow> GetEnumerator()
        {
            return tcpRows.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return this.tcpRows.GetEnumerator();
        }
    }

    /// <summary>
    /// Managed copy of one native TCP table row. It turns the raw port bytes and addresses into
    /// IPEndPoint values when the row is built.
    /// </summary>
    public class TcpRow
    {
        private IPEndPoint localEndPoint;
        private IPEndPoint remoteEndPoint;
        private System.Net.NetworkInformation.TcpState state;
        private int processId;

        public TcpRow(IpHelper.TcpRow tcpRow)
        {
            this.state = tcpRow.state;
            this.processId = tcpRow.owningPid;

            // The native port field keeps the port in network byte order in its first two bytes.
            // So byte 1 is the high byte and byte 2 is the low byte. Example: for port 443,
            // byte1=0x01 and byte2=0xBB, so (1<<8)+187 = 443. Bytes 3 and 4 are normally zero.
            int localPort = (tcpRow.localPort1 << 8) + (tcpRow.localPort2) + (tcpRow.localPort3 << 24) + (tcpRow.localPort4 << 16);
            long localAddress = tcpRow.localAddr;
            // The IPEndPoint long constructor reads the 32-bit value in the same byte order the
            // native table stores it. So the raw localAddr is passed through without any swapping.
            this.localEndPoint = new IPEndPoint(localAddress, localPort);

            int remotePort = (tcpRow.remotePort1 << 8) + (tcpRow.remotePort2) + (tcpRow.remotePort3 << 24) + (tcpRow.remotePort4 << 16);
            long remoteAddress = tcpRow.remoteAddr;
            this.remoteEndPoint = new IPEndPoint(remoteAddress, remotePort);

        }

        public IPEndPoint LocalEndPoint
        {
            get { return localEndPoint; }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return remoteEndPoint; }
        }

        public System.Net.NetworkInformation.TcpState State
        {
            get { return state; }
        }

        public int ProcessId
        {
            get { return processId; }
        }
    }

    public static class ManagedIpHelper{
        /// <summary>
        /// Uses the usual two-call pattern. The first call, with no buffer, fails and reports the
        /// size it needs. That many bytes are allocated, and the second call fills them. If the
        /// first call returns 0, an empty table is returned. The 2 is AF_INET, so only IPv4
        /// connections are listed.
        /// </summary>
        public static TcpTable GetExtendedTcpTable(bool sorted){
            List<TcpRow> tcpRows = new List<TcpRow>();

            IntPtr tcpTable = IntPtr.Zero;
            int tcpTableLength = 0;

            if (IpHelper.GetExtendedTcpTable(tcpTable, ref tcpTableLength, sorted, 2, IpHelper.TcpTableType.OwnerPidAll,0) != 0)
            {
                try{
                    tcpTable = Marshal.AllocHGlobal(tcpTableLength);
                    // This call always asks for sorted rows, whatever value sorted has.
                    if (IpHelper.GetExtendedTcpTable(tcpTable, ref tcpTableLength, true, 2, IpHelper.TcpTableType.OwnerPidAll, 0) == 0)
                    {
                        IpHelper.TcpTable table = (IpHelper.TcpTable)Marshal.PtrToStructure(tcpTable, typeof(IpHelper.TcpTable));

                        // The native table starts with its row count, and the rows come right
                        // after it. So the first row begins at the count's size in bytes, and each
                        // next row follows at one row-struct size.
                        IntPtr rowPtr = (IntPtr)((long)tcpTable + Marshal.SizeOf(table.length));
                        for (int i = 0; i < table.length; ++i){
                            tcpRows.Add(new TcpRow((IpHelper.TcpRow)Marshal.PtrToStructure(rowPtr, typeof(IpHelper.TcpRow))));
                            rowPtr = (IntPtr)((long)rowPtr + Marshal.SizeOf(typeof(IpHelper.TcpRow)));
                        }
                    }
                }
                finally
                {
                    // Every row has been copied into managed TcpRow objects before this point. So
                    // freeing the buffer here, even after an exception, leaves nothing that points
                    // into it.
                    if (tcpTable != IntPtr.Zero){
                        Marshal.FreeHGlobal(tcpTable);
                    }
                }
            }

            return new TcpTable(tcpRows);
        }
    }

    public class ListAllPorts
    {

        /// <summary>
        /// Runs netstat with -a (all connections), -n (numeric addresses) and -o (owning PID). It
        /// parses each line into Port entries and keeps the first row per process name that passes
        /// the same filters as the TCP-table scan. Any failure is logged, and the entries parsed up
        /// to that point are returned.
        /// </summary>
        public static List<Port> GetNetStatPorts()
        {
            var Ports = new List<Port>();
            try
            {
                using (Process p = new Process())
                {
                    ProcessStartInfo ps = new ProcessStartInfo();
                    ps.Arguments = "-a -n -o";
                    ps.FileName = "netstat.exe";
                    ps.UseShellExecute = false;
                    ps.WindowStyle = ProcessWindowStyle.Hidden;
                    ps.RedirectStandardInput = true;
                    ps.RedirectStandardOutput = true;
                    ps.RedirectStandardError = true;

                    p.StartInfo = ps;
                    p.Start();

                    StreamReader stdOutput = p.StandardOutput;
                    StreamReader stdError = p.StandardError;

                    // Standard output is read to the end before waiting for exit. This keeps a
                    // full output pipe from blocking netstat while WaitForExit waits for it.
                    string netstatContent = stdOutput.ReadToEnd() + stdError.ReadToEnd();
                    p.WaitForExit();

                    //Get The Rows
                    string[] netstatrows = Regex.Split(netstatContent, "\r\n");
                    string process = null;
                    List<string> processnames = new List<string>();
                    foreach (string netstatrow in netstatrows)
                    {
                        // Data lines start with spaces, so splitting on whitespace leaves
                        // columns[0] empty. The protocol is therefore in columns[1]. Header lines
                        // fail the "UDP"/"TCP" check that follows.
                        string[] columns = Regex.Split(netstatrow, @"\s+");
                        string remotePort = "";
                        //there are process with 4 clumns
                        //the array will have the exact row addresses
                        //this check should make shure the loop is skipped on processes that we cant read / we dont care about.
                        Logger.AddVerbose("netstat process row data:  " + String.Join(",", columns));
                        if (columns.Length > 4)
                        {
                            if (columns[1].Equals("UDP") || columns[1].Equals("TCP"))
                            {
                                int pid;
                                var local_address = Regex.Replace(columns[2], @"\[(.*?)\]", "1.1.1.1");
                                var remote_address = Regex.Replace(columns[3], @"\[(.*?)\]", "1.1.1.1");
                                // For UDP, the foreign address is *:*, so remotePort is "*" there.
                                remotePort = remote_address.Split(':')[1];
                                //check destination address is /localhost 
                                if (!remote_address.Contains("127.0.0.1") && !local_address.Contains("127.0.0.1"))
                                {
                                    // TCP lines have a State column before the PID, so the PID is
                                    // in columns[5]. UDP lines have no state, so the PID is in
                                    // columns[4]. A PID of 0 is skipped.
                                    pid = columns[1] == "UDP" ? Convert.ToInt32(columns[4]) : Convert.ToInt32(columns[5]);
                                    if (pid !=0)
                                    {
                                        process = columns[1] == "UDP" ? LookupProcess(Convert.ToInt32(columns[4])) : LookupProcess(Convert.ToInt32(columns[5]));
                                    
                                        if (!SEBSettings.whiteListedIPAddresses.Contains(remote_address.Split(':')[0]))
                                        {
                                            // A null or empty block list lets every remote port
                                            // through.
                                            if (SEBSettings.blockListedPorts == null || SEBSettings.blockListedPorts.Count <= 0 || SEBSettings.blockListedPorts.Contains(remotePort))
                                            {
                                                // processnames only lasts for this one call. It
                                                // keeps one Port per process name, taken from the
                                                // first line where that name passes the filters.
                                                if (!SEBSettings.whiteListedProcess.Contains(process.ToLowerInvariant()) && !SEBSettings.prohibitedProcessesDefaultStrict.Contains(process.ToLower()) && !SEBSettings.prohibitedProcessesDefaultStrict.Contains(process) && !processnames.Contains(process))
                                                {
                                                    processnames.Add(process);
                                                    Ports.Add(new Port
                                                    {
                                                        protocol = (local_address.Contains("1.1.1.1") ? string.Format("{0}v6", columns[1]) : string.Format("{0}v4", columns[1])),
                                                        port_number = local_address.Split(':')[1],
                                                        remoteAddress = remote_address.Split(':')[0],
                                                        process_name = (columns[1] == "UDP" ? LookupProcess(Convert.ToInt32(columns[4])) : LookupProcess(Convert.ToInt32(columns[5]))),
                                                        processId = pid
                                                    });
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Logger.AddError("error at process find using netstat", null, ex);
            }

            return Ports;

        }

        /// <summary>
        /// Returns "-" when the process cannot be read, for example because it has exited since
        /// netstat ran. That text then goes through the filters like a real name.
        /// </summary>
        public static string LookupProcess(int pid)
        {
            try
            {

                return Process.GetProcessById(pid).ProcessName;
            }
            catch (Exception)
            {

                return "-";
            }

        }
    }

    /// <summary>
    /// One netstat line reduced to its protocol, local port, remote address, process name and PID.
    /// </summary>
    public class Port
    {
        public string port_number { get; set; }
        public string process_name { get; set; }
        public string protocol { get; set; }
        public string remoteAddress { get; set; }
        public int processId { get; set; }
        /// <summary>
        /// Builds display text in the form "name (TCPv4 port N remoteAddress A)". Setting the
        /// property does nothing.
        /// </summary>
        public string name
        {
            get { return string.Format("{0} ({1} port {2} remoteAddress {3})", process_name, protocol, port_number,remoteAddress); }
            set { }
        }
    }
}
