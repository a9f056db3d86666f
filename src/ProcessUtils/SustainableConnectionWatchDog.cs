/*
 * Watches the network activity of local processes on a 9-second System.Timers timer. Each tick
 * runs a one-time blocklisted-port scan, then a TCP/UDP process scan fed by a shared static cache
 * of netstat ports. That cache is refreshed at most once per 8-second window: synchronously on the
 * first run and on a background task afterwards, with each run given 3 seconds. When
 * SEBSettings.trackNetTcpIpData is set, a tick also starts an ETW kernel TCP/IP trace on a pool
 * task, either attaching to an already active session of the configured name or creating a new
 * one. Its event handlers look up each packet's process and add the byte count to per-name totals
 * in SEBSettings: whitelisted names go to their own sent/received maps, and other processes are
 * registered as sustained on first sight and counted there. StartWatchDog must be called before
 * ticks do any work, and StopWatchDog halts them.
 */
using Microsoft.Diagnostics.Tracing;
using Microsoft.Diagnostics.Tracing.Session;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Management;
using System.Timers;
using System.IO;


namespace SebWindowsClient.ProcessUtils
{
    /// <summary>
    /// One instance drives both the polling timer and the ETW handlers. The netstat cache, the ETW
    /// session and the guard flags are static, so every instance in the process shares them.
    /// </summary>
    public class SustainableConnectionWatchDog
    {
        /// <summary>
        /// Shared lock for the SEBSettings byte counters and the sustained-process registry. The
        /// ETW callbacks, the TrackWhitelisted methods and addNewSustainedProcessDuringTcpDataTrace
        /// all take it around their updates.
        /// </summary>
        public static object counterLock = new object();
        /// <summary>
        /// Holds the active ETW session that StartEtwSession looks up by name on every call.
        /// traceWithOldSession attaches handlers to it and runs its dispatch loop; a null value
        /// sends StartEtwSession down the new-session path instead.
        /// </summary>
        public static TraceEventSession session = null;

        /// <summary>
        /// Set by StopWatchDog so that a tick already running on a pool thread returns at the top
        /// of CheckSustainableConnections instead of scanning.
        /// </summary>
        private bool stopped;

        /// <summary>
        /// Delegate shape for connection-found notifications; sustainableIpConnectionFoundEvent has
        /// the matching signature.
        /// </summary>
        public delegate void sustainableConnectionDelegate(SustainableConnectionDelegateClass param);

        /// <summary>
        /// A System.Timers.Timer, so Elapsed is raised on thread-pool threads and a slow tick can
        /// still be running when the next one starts.
        /// </summary>
        private Timer checkSustainableConnectionTimer;

        // ETW handler double-registration guards.
        // Prevent handlers from being registered more than once per session.
        private static bool _etwHandlersRegistered = false;
        /// <summary>
        /// True while a Source.Process() dispatch loop runs, in either the new or the old session
        /// path. It is volatile because different pool tasks read and write it.
        /// </summary>
        private static volatile bool _etwSessionProcessing = false;

        // Cache timeout constant: reduce expensive netstat executions
        private const int NETSTAT_CACHE_TTL_SECONDS = 8;
        // Time budget for netstat before falling back to the cache (ms).
        private const int NETSTAT_EXECUTION_TIMEOUT_MS = 3000;
        
        /// <summary>
        /// Taken around writes to the cache fields below and to the in-progress flag.
        /// </summary>
        private static object netstatCacheLock = new object();
        /// <summary>
        /// UTC time of the last netstat attempt, whether or not it succeeded. DateTime.MinValue
        /// means no attempt yet, which is the only case where the tick blocks for netstat.
        /// </summary>
        private static DateTime lastNetstatExecutionTime = DateTime.MinValue;
        /// <summary>
        /// Last port list from ListAllPorts.GetNetStatPorts. It is replaced as a whole, never
        /// edited in place, so a scan holding the old reference keeps an unchanged list.
        /// </summary>
        private static List<Port> cachedNetstatPorts = new List<Port>();
        /// <summary>
        /// Set while a netstat run is under way, so an expired cache does not start a second
        /// background refresh.
        /// </summary>
        private static bool netstatExecutionInProgress = false;

        /// <summary>
        /// Creates an instance of this class.
        /// </summary>
        public SustainableConnectionWatchDog()
        {
            // Fires every 9000 ms and starts enabled, but no Elapsed handler is attached until
            // StartWatchDog runs, so ticks before that do nothing.
            checkSustainableConnectionTimer = new Timer
            {
                Interval = 9000,
                Enabled = true
            };
        }

        /// <summary>
        /// Stop the Watchdog, normally called when the standard explorer program window gets closed
        /// </summary>
        public void StopWatchDog()
        {
            // Set before the timer is disabled, so a tick that has already begun still bails out.
            stopped = true;
            checkSustainableConnectionTimer.Enabled = false;
            // A freshly built delegate can be removed because delegates compare equal by target
            // and method, so this detaches the handler that StartWatchDog added.
            checkSustainableConnectionTimer.Elapsed -= new ElapsedEventHandler(CheckSustainableConnectionTimer_Elapsed);
        }

        public void StartWatchDog()
        {
            // Attaches the tick handler, then re-enables the timer in case StopWatchDog had
            // disabled it.
            checkSustainableConnectionTimer.Elapsed += new ElapsedEventHandler(CheckSustainableConnectionTimer_Elapsed);
            checkSustainableConnectionTimer.Enabled = true;
        }

        /// <summary>
        /// Check for process switch events
        /// </summary>
        private void CheckSustainableConnectionTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer would swallow a failed tick unseen.
            try
            {
                // The whole scan, including the synchronous first netstat run, happens on the
                // timer's pool thread.
                CheckSustainableConnections();
            }
            catch (Exception ex)
            {
                Logger.AddError("Sustainable-connection tick failed", null, ex);
            }
        }

        /// <summary>
        /// Runs one tick in this order: the blocklisted-port scan (first tick only), the tick
        /// counter, creation of empty whitelist lists, the cached TCP/UDP scan, and optionally ETW
        /// tracing. The lists must be non-null before any ETW handler calls
        /// whiteListedProcess.Contains, which is why they are created ahead of tracing.
        /// </summary>
        private void CheckSustainableConnections()
        {
            // Prevents a tick that fired just before StopWatchDog from doing any work.
            if (stopped)
            {
                return;
            }
            //check whether connected to prohibited IP addr

            if (SEBSettings.sustainableExecutionNo == 0) {
                // The counter is still 0 only on the first tick of the application, so this scan
                // runs once; the increment right after stops later ticks from repeating it.
                TcpUdpProcesses tcpUdpProcess = new TcpUdpProcesses();
                tcpUdpProcess.getBlocklistedPortProcesses();
            }
            // Counts ticks across the whole application because the counter lives in SEBSettings;
            // after three ticks it holds 3.
            SEBSettings.sustainableExecutionNo = SEBSettings.sustainableExecutionNo + 1; //count the number of times connectin

            // Null lists are replaced with empty ones so the Contains calls in the scans and ETW
            // handlers do not throw.
            if (SEBSettings.whiteListedIPAddresses == null) {
                SEBSettings.whiteListedIPAddresses = new List<string>();
            }
            if (SEBSettings.whiteListedProcess == null) {
                SEBSettings.whiteListedProcess = new List<string>();
            }

            // Execute the Tcp/Udp process scan with cached netstat results when within TTL window,
            // otherwise refresh them with a timeout guard.
            ExecuteTcpUdpProcessesWithCache();

            // Every tick with tracking enabled queues a new StartEtwSession task. On the
            // found-session path, the flags in traceWithOldSession stop a second dispatch loop
            // from starting while one is running.
            if (SEBSettings.trackNetTcpIpData)
            {
                traceNetworkDataTransmissions();
            }
            else {
                Logger.AddInformation("Trace net tcp data is disabled");
            }
        }
        /// <summary>
        /// Helper method to execute the Tcp/Udp process scan with cached netstat ports
        /// and safety guarantees (timeout budget, background execution, cache fallback).
        /// </summary>
        private void ExecuteTcpUdpProcessesWithCache()
        {
            // The whole cached path sits in this try, so any failure in it falls back to an
            // uncached scan.
            try
            {
                // Read cache state without lock to prevent blocking timer worker threads
                bool cacheIsExpired = IsNetstatCacheExpired();
                // A MinValue timestamp means netstat has never been attempted, the one case that
                // runs netstat on this thread.
                bool hasNeverExecuted = lastNetstatExecutionTime == DateTime.MinValue;

                // With an 8-second lifetime and a 9-second timer, most ticks find the cache
                // expired. For example, a last run at 0 s and a tick at 9 s gives 9 > 8, so a
                // refresh starts.
                if (cacheIsExpired)
                {
                    if (hasNeverExecuted)
                    {
                        // First execution ever: must run synchronously (app startup)
                        ExecuteNetstatAndWait();
                    }
                    else if (!netstatExecutionInProgress)
                    {
                        // Cache fully expired: run in background (timer tick not blocked)
                        ExecuteNetstatInBackground();
                    }
                    else
                    {
                        // Cache expired but background execution in progress: use cached results
                        Logger.AddInformation("Netstat refresh already in progress, using cached results");
                    }
                }
                else
                {
                    // The age is truncated to whole seconds, so 4.7 s is logged as 4s.
                    Logger.AddInformation($"Using cached netstat results (cache age: {(int)(DateTime.UtcNow - lastNetstatExecutionTime).TotalSeconds}s)");
                }

                // Use cached ports for TCP/UDP scanning (may be newly executed or cached)
                TcpUdpProcesses tcpUdpProcess = new TcpUdpProcesses();
                // Reads the static field at this moment. A tick that has just started a background
                // refresh can still scan with the previous list; the new list is used once the
                // background task stores it.
                tcpUdpProcess.getTcpUdpProcessesWithCache(cachedNetstatPorts);
            }
            catch (Exception ex)
            {
                // Any exception in the cached path lands here, including one thrown by
                // getTcpUdpProcessesWithCache.
                Logger.AddWarning("Cached netstat path failed, falling back to direct execution", null, ex);
                // Fallback: run without cache
                TcpUdpProcesses tcpUdpProcess = new TcpUdpProcesses();
                // The uncached scan runs outside the try, so an exception from it reaches the tick
                // handler's catch.
                tcpUdpProcess.getTcpUdpProcesses();
            }
        }

        /// <summary>
        /// Synchronous netstat execution with timeout budget.
        /// Used only on first execution (app startup) where blocking is unavoidable.
        /// </summary>
        private void ExecuteNetstatAndWait()
        {
            // Every path through this method sets lastNetstatExecutionTime. After the first tick
            // the cache is therefore never treated as never-run again, even if netstat failed.
            try
            {
                lock (netstatCacheLock)
                {
                    // Set under the lock so ExecuteTcpUdpProcessesWithCache sees a run in
                    // progress.
                    netstatExecutionInProgress = true;
                }

                // Execute netstat with timeout budget
                Task<List<Port>> netstatTask = Task.Run(() => ListAllPorts.GetNetStatPorts());
                
                // Blocks this thread for at most 3000 ms. On timeout the netstat task is not
                // cancelled and keeps running, and its later result is not stored anywhere.
                if (netstatTask.Wait(TimeSpan.FromMilliseconds(NETSTAT_EXECUTION_TIMEOUT_MS)))
                {
                    // Completed within timeout: update cache
                    lock (netstatCacheLock)
                    {
                        // A null result is stored as an empty list, so scans never receive null.
                        cachedNetstatPorts = netstatTask.Result ?? new List<Port>();
                        lastNetstatExecutionTime = DateTime.UtcNow;
                    }
                }
                else
                {
                    // Timeout: start with an empty cache
                    lock (netstatCacheLock)
                    {
                        // Stamping the time even after a timeout makes the empty list count as
                        // fresh for 8 seconds. The next expiry then takes the background path
                        // instead of blocking again.
                        cachedNetstatPorts = new List<Port>();
                        lastNetstatExecutionTime = DateTime.UtcNow;
                    }
                }
            }
            catch (Exception ex)
            {
                // If GetNetStatPorts throws, Wait rethrows the error wrapped in an
                // AggregateException, and it is caught here.
                Logger.AddError("Error in ExecuteNetstatAndWait", null, ex);
                
                // Fallback: use empty cache on error
                lock (netstatCacheLock)
                {
                    // Ends in the same state as a timeout: an empty list marked as fresh.
                    cachedNetstatPorts = new List<Port>();
                    lastNetstatExecutionTime = DateTime.UtcNow;
                }
            }
            finally
            {
                lock (netstatCacheLock)
                {
                    // Cleared in finally so an exception cannot leave the flag set, which would
                    // block every later background refresh.
                    netstatExecutionInProgress = false;
                }
            }
        }

        /// <summary>
        /// Check if cached netstat results have expired (beyond TTL window).
        /// </summary>
        private bool IsNetstatCacheExpired()
        {
            // MinValue is the never-run marker that ExecuteTcpUdpProcessesWithCache also checks.
            if (lastNetstatExecutionTime == DateTime.MinValue)
            {
                return true; // Never executed, so cache is expired
            }
            
            double secondsSinceLastExecution = (DateTime.UtcNow - lastNetstatExecutionTime).TotalSeconds;
            // The comparison is strictly greater than: at exactly 8.0 s the cache is still fresh,
            // at 8.1 s it has expired.
            return secondsSinceLastExecution > NETSTAT_CACHE_TTL_SECONDS;
        }

        /// <summary>
        /// Execute netstat in background (non-blocking to timer).
        /// Updates cache when complete while timer uses previous cache meanwhile.
        /// </summary>
        private void ExecuteNetstatInBackground()
        {
            // The returned task is not awaited, so the tick carries on at once; exceptions are
            // handled only inside the lambda.
            Task.Run(() =>
            {
                try
                {
                    lock (netstatCacheLock)
                    {
                        // Set under the cache lock. ExecuteTcpUdpProcessesWithCache checks this
                        // flag before starting another refresh.
                        netstatExecutionInProgress = true;
                    }

                    // The inner task lets the outer one stop waiting after 3000 ms while
                    // GetNetStatPorts may keep running.
                    Task<List<Port>> netstatTask = Task.Run(() => ListAllPorts.GetNetStatPorts());
                    
                    if (netstatTask.Wait(TimeSpan.FromMilliseconds(NETSTAT_EXECUTION_TIMEOUT_MS)))
                    {
                        // Completed within timeout: update cache
                        lock (netstatCacheLock)
                        {
                            // The new list replaces the reference in one assignment under the
                            // lock; a null result again becomes an empty list.
                            cachedNetstatPorts = netstatTask.Result ?? new List<Port>();
                            // Unlike the startup path, only a successful run updates the time. A
                            // timed-out background run leaves the old timestamp, so the next tick
                            // sees an expired cache and tries again.
                            lastNetstatExecutionTime = DateTime.UtcNow;
                        }
                    }
                    else
                    {
                        // Timeout: log but don't update cache (keep previous)
                        Logger.AddInformation($"Netstat execution timeout ({NETSTAT_EXECUTION_TIMEOUT_MS / 1000}s), using previous cache with {cachedNetstatPorts.Count} ports");
                    }
                }
                catch (Exception ex)
                {
                    // A faulted netstat task arrives here as an AggregateException. The previous
                    // list and timestamp are left as they were.
                    Logger.AddError("Error executing netstat in background", null, ex);
                    // Timer continues with previous cache
                }
                finally
                {
                    lock (netstatCacheLock)
                    {
                        // Cleared in finally so the next expired tick can start a refresh.
                        netstatExecutionInProgress = false;
                    }
                }
            });
        }


        /// <summary>
        /// Has the shape of sustainableConnectionDelegate and passes only the process name on to
        /// the main form's callback.
        /// </summary>
        public void sustainableIpConnectionFoundEvent(SustainableConnectionDelegateClass obj) { //delegate method connection found event
           
            // Dereferences SEBClientInfo.SebWindowsClientForm, so that form must exist when this
            // is called.
            SEBClientInfo.SebWindowsClientForm.SustainableIpConnectionDelegateCallBackMethod(obj.ProcessName);
        }


        //traing net ip and tcp data packets

        public void traceNetworkDataTransmissions() {
            // MonitorNetworkDataByProcess only queues a task, so exceptions inside the ETW work do
            // not reach this catch. It covers the logging and the queuing.
            try
            {
                Logger.AddInformation("started network data transfer");
                MonitorNetworkDataByProcess();
            }
            catch (Exception e) {
                Logger.AddError("Error in tracking data transmission", null, e);
                // On failure the method calls itself again, which logs once more and queues
                // another session task.
                traceNetworkDataTransmissions();
            }
        } 

        /// <summary>
        /// Chooses between reusing an active named session and creating a new one. It runs on a
        /// pool task and blocks that task for as long as events are dispatched.
        /// </summary>
        private void StartEtwSession() {

            try
            {   //stop any etw session using the named etwsession.
                // Overwrites the static session on every call; a null result sends control to
                // traceWithNewSession below.
                session = TraceEventSession.GetActiveSession(SEBSettings.traceEventSessionName);

                if (session != null)
                {
                    // With StopOnDispose false, disposing this session object does not stop the
                    // underlying ETW session.
                    session.StopOnDispose = false;
                }
            }
            catch (Exception e)
            {
                // Only logged; a failed lookup does not stop the branch below from running.
                Logger.AddInformation("Eror at EtwSession");
                Logger.AddInformation(e.Message);

            }

            try
            {
                // If the lookup threw, session still holds whatever an earlier call left in it,
                // and that value decides the branch.
                if (session != null)
                {
                    traceWithOldSession();
                }
                else
                {
                    traceWithNewSession();
                }
            }
            catch (FileNotFoundException e)
            {
                // Only FileNotFoundException is caught here. traceWithNewSession and the dispatch
                // call in traceWithOldSession catch their own exceptions.
                Logger.AddInformation(e.Message);
            }
        }

        /// <summary>
        /// Logs the current sustained ids and returns at once, while the ETW work continues on a
        /// pool task.
        /// </summary>
        public void MonitorNetworkDataByProcess() {


            // For ids 12 and 40 the log reads "12,40".
            Logger.AddInformation("sustained process ids "+String.Join(",", SEBSettings.sustainedProcessIds));

           Task.Run(() => {
            StartEtwSession();
              
          });
        }


        /// <summary>
        /// Adds bytes sent by a whitelisted process under its lower-cased name; blank names are
        /// dropped. For example, sends of 100 and then 250 bytes by "Foo" leave
        /// whiteListedProcessSentData["foo"] at 350. The path is recorded only the first time a
        /// name is seen.
        /// </summary>
        private static void TrackWhitelistedProcessTransmission(string processName, long bytesTransferred, string processPath) {
            if (string.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            // Holding counterLock makes the missing-key check, the seed and the addition one step
            // with respect to other holders of the lock.
            lock (counterLock)
            {
                if (!SEBSettings.whiteListedProcessSentData.ContainsKey(processName.ToLower()))
                {
                    // Seeding zero lets the += below work for a name seen for the first time.
                    SEBSettings.whiteListedProcessSentData[processName.ToLower()] = 0L;
                }

                // Totals are longs, so sums beyond the int range do not wrap.
                SEBSettings.whiteListedProcessSentData[processName.ToLower()] += bytesTransferred;

                if (!SEBSettings.whitelistedProcessPaths.ContainsKey(processName.ToLower()))
                {
                    // Add runs only after ContainsKey returned false under the same lock, so the
                    // first path recorded for a name is kept.
                    SEBSettings.whitelistedProcessPaths.Add(processName.ToLower(), processPath);
                }
            }
        }


        /// <summary>
        /// Mirrors TrackWhitelistedProcessTransmission for received bytes. It shares
        /// whitelistedProcessPaths with the send side, so whichever direction first sees a name
        /// records its path.
        /// </summary>
        private static void TrackWhitelistedProcessReceivedData(string processName, long bytesReceived, string processPath) {//add received data and path by process name to dictionary

            if (string.IsNullOrWhiteSpace(processName))
            {
                return;
            }

            lock (counterLock)
            {
                if (!SEBSettings.whiteListedProcessReceivedData.ContainsKey(processName.ToLower()))
                {
                    SEBSettings.whiteListedProcessReceivedData[processName.ToLower()] = 0L;
                }

                SEBSettings.whiteListedProcessReceivedData[processName.ToLower()] += bytesReceived;

                if (!SEBSettings.whitelistedProcessPaths.ContainsKey(processName.ToLower()))
                {
                    SEBSettings.whitelistedProcessPaths.Add(processName.ToLower(), processPath);
                }
            }
        }



        /// <summary>
        /// Creates the named session, attaches four kernel handlers (TCP and UDP, send and receive)
        /// and blocks in Source.Process until the session ends. The using block then disposes the
        /// session.
        /// </summary>
        public void traceWithNewSession() {
            // Reset double-registration guard when a new session is created

            _etwHandlersRegistered = false;
            try
            {
                // A null file name gives a real-time session whose events go straight to the
                // handlers below.
                using (var etwNewsession = new TraceEventSession(SEBSettings.traceEventSessionName, null, TraceEventSessionOptions.Create))
                {
                    Logger.AddInformation("Tracing with new session");

                    // The Process and NetworkTCPIP keywords produce the kernel TcpIp and UdpIp
                    // send and receive events handled below.
                    etwNewsession.EnableKernelProvider(KernelTraceEventParser.Keywords.Process | KernelTraceEventParser.Keywords.NetworkTCPIP);
                    // ulong.MaxValue turns on every keyword of this provider at Verbose level. The
                    // handlers below subscribe only to Kernel events.
                    etwNewsession.EnableProvider("Microsoft-Windows-TCPIP", TraceEventLevel.Verbose,ulong.MaxValue);

                    // Every handler follows the same route: look up the process by id, get its
                    // name and path, add whitelisted names to the whitelist totals, and pass
                    // everything else to the sustained-process counters with the event's size
                    // field as the byte count.
                    etwNewsession.Source.Kernel.TcpIpSend += delegate (TcpIpSendTraceData data)
                    { //tracks all process sending data using local ips and ports sustainedLocalIpPorts

                        try
                        {
                            // GetProcessById throws ArgumentException when no process with that id
                            // is running, and the empty catch below drops such events.
                            var proc       = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                            // GetExecutableProcessName and ProcessExecutablePath can both fall
                            // back to WMI queries, which are run once per event.
                            string procName = this.GetExecutableProcessName(proc);
                            string procPath = this.ProcessExecutablePath(proc);
                            // Because of this lower-casing, the sustained-process maps are keyed
                            // by lower-case names.
                            string processNameLower = procName?.ToLowerInvariant();

                            // List<string>.Contains is case-sensitive, so a whiteListedProcess
                            // entry matches only if it is stored in lower case.
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                            {
                                TrackWhitelistedProcessTransmission(procName, data.size, procPath);
                                return;
                            }
                            // Non-whitelisted traffic; returnTraceDataPackets registers an unknown
                            // id before counting it.
                            returnTraceDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                        }
                        catch (ArgumentException) { }
                        catch (Exception ex)
                        {
                            Logger.AddInformation("ETW TcpIpSend error: " + ex.Message);
                        }
                    };

                    // UDP sends take the same route as TCP sends and add to the same sent totals.
                    etwNewsession.Source.Kernel.UdpIpSend += delegate (UdpIpTraceData data)
                    {
                        try
                        {
                            var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                            string procName  = this.GetExecutableProcessName(proc);
                            string procPath  = this.ProcessExecutablePath(proc);
                            string processNameLower = procName?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                            {
                                TrackWhitelistedProcessTransmission(procName, data.size, procPath);
                                return;
                            }
                            returnTraceDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                        }
                        catch (ArgumentException) { }
                        catch (Exception ex)
                        {
                            Logger.AddInformation("ETW UdpIpSend error: " + ex.Message);
                        }
                    };

                    // Receive events go to the received-data maps; otherwise the handler matches
                    // the send handler.
                    etwNewsession.Source.Kernel.TcpIpRecv += delegate (TcpIpTraceData data)
                    {
                        try
                        {
                            var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                            string procName  = this.GetExecutableProcessName(proc);
                            string procPath  = this.ProcessExecutablePath(proc);
                            string processNameLower = procName?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                            {
                                TrackWhitelistedProcessReceivedData(procName, data.size, procPath);
                                return;
                            }
                            returnTraceReceivedDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                        }
                        catch (ArgumentException) { }
                        catch (Exception ex)
                        {
                            Logger.AddInformation("ETW TcpIpRecv error: " + ex.Message);
                        }
                    };

                    // UDP receives take the same route as TCP receives.
                    etwNewsession.Source.Kernel.UdpIpRecv += delegate (UdpIpTraceData data)
                    {
                        try
                        {
                            var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                            string procName  = this.GetExecutableProcessName(proc);
                            string procPath  = this.ProcessExecutablePath(proc);
                            string processNameLower = procName?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                            {
                                TrackWhitelistedProcessReceivedData(procName, data.size, procPath);
                                return;
                            }
                            returnTraceReceivedDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                        }
                        catch (ArgumentException) { }
                        catch (Exception ex)
                        {
                            Logger.AddInformation("ETW UdpIpRecv error: " + ex.Message);
                        }
                    };

                    // Lets traceWithOldSession see that a dispatch loop is running; the finally
                    // clears the flag even if Process throws.
                    _etwSessionProcessing = true;
                    // Process blocks until the session is stopped or the source ends.
                    try { etwNewsession.Source.Process(); }
                    finally { _etwSessionProcessing = false; }
                }
            }
            catch (Exception ex)
            {
                // Also catches failures to create or enable the session, such as running without
                // administrator rights.
                Logger.AddInformation("ETW new session error: " + ex.Message);
            }
        }


        /// <summary>
        /// Attaches handlers to the static session if they are not yet registered, then runs its
        /// dispatch loop unless one is already running. Both flags are cleared when the loop ends,
        /// so the next call attaches handlers again.
        /// </summary>
        public void traceWithOldSession() {
            Logger.AddInformation("Tracing with old session");
            // Keeps handlers from being attached twice before the dispatch loop ends, so each
            // event is counted once.
            if (!_etwHandlersRegistered)
            {
                _etwHandlersRegistered = true;

                    // The same four handlers as in traceWithNewSession, bound here to
                    // session.Source.
                    session.Source.Kernel.TcpIpSend += delegate (TcpIpSendTraceData data)
                    {
                    try
                    {
                        var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                        string procName  = this.GetExecutableProcessName(proc);
                        string procPath  = this.ProcessExecutablePath(proc);
                        string processNameLower = procName?.ToLowerInvariant();
                        if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                        {
                            TrackWhitelistedProcessTransmission(procName, data.size, procPath);
                            return;
                        }
                        returnTraceDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                    }
                    catch (ArgumentException) { /* process exited between event and lookup */ }
                    catch (Exception ex)
                    {
                        Logger.AddInformation("ETW TcpIpSend error: " + ex.Message);
                    }
                };

                session.Source.Kernel.UdpIpSend += delegate (UdpIpTraceData data)
                {
                    try
                    {
                        var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                        string procName  = this.GetExecutableProcessName(proc);
                        string procPath  = this.ProcessExecutablePath(proc);
                            string processNameLower = procName?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                        {
                                TrackWhitelistedProcessTransmission(procName, data.size, procPath);
                            return;
                        }
                        returnTraceDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                    }
                    catch (ArgumentException) { }
                    catch (Exception ex)
                    {
                        Logger.AddInformation("ETW UdpIpSend error: " + ex.Message);
                    }
                };

                session.Source.Kernel.TcpIpRecv += delegate (TcpIpTraceData data)
                {
                    try
                    {
                        var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                        string procName  = this.GetExecutableProcessName(proc);
                        string procPath  = this.ProcessExecutablePath(proc);
                            string processNameLower = procName?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                        {
                                TrackWhitelistedProcessReceivedData(procName, data.size, procPath);
                            return;
                        }
                        returnTraceReceivedDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                    }
                    catch (ArgumentException) { }
                    catch (Exception ex)
                    {
                        Logger.AddInformation("ETW TcpIpRecv error: " + ex.Message);
                    }
                };

                session.Source.Kernel.UdpIpRecv += delegate (UdpIpTraceData data)
                {
                    try
                    {
                        var proc        = System.Diagnostics.Process.GetProcessById(data.ProcessID);
                        string procName  = this.GetExecutableProcessName(proc);
                        string procPath  = this.ProcessExecutablePath(proc);
                            string processNameLower = procName?.ToLowerInvariant();
                            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
                        {
                                TrackWhitelistedProcessReceivedData(procName, data.size, procPath);
                            return;
                        }
                        returnTraceReceivedDataPackets(data.ProcessID, processNameLower, procPath, data.size, proc);
                    }
                    catch (ArgumentException) { }
                    catch (Exception ex)
                    {
                        Logger.AddInformation("ETW UdpIpRecv error: " + ex.Message);
                    }
                };
            }
            // Guard against double-entry into Process() when a new ETW
            // session starts while the old one is still running its dispatch loop.
            if (_etwSessionProcessing) return;
            // Marked before the loop starts, so a concurrent call returns at the check above.
            _etwSessionProcessing = true;
            // Blocks this pool task until the session stops; errors are logged instead of
            // rethrown.
            try   { session.Source.Process(); }
            catch (Exception ex) { Logger.AddInformation("ETW old session Process error: " + ex.Message); }
            finally
            {
                _etwSessionProcessing   = false;
                // Reset so that a later call registers handlers on whichever session object it
                // finds.
                _etwHandlersRegistered  = false;
            }
        }

        /// <summary>
        /// Counts bytes sent by a non-whitelisted process. An unknown id is registered first, and
        /// the second check then counts it unless registration refused a whitelisted name. For
        /// example, a first send of 1200 bytes by "bar" with id 42 registers 42, then sets both
        /// sentDataByProcessName["bar"] and totalDataSentByProcess["bar"] to 1200. The method
        /// returns false on every path.
        /// </summary>
        public bool returnTraceDataPackets(int processId,String processName, String processPath, int dataSize, Process process) {

            if (!SEBSettings.sustainedProcessIds.Contains(processId))
            {
                addNewSustainedProcessDuringTcpDataTrace(processId, processName, processPath); //adds the process to the sustained process id
            }

            if (SEBSettings.sustainedProcessIds.Contains(processId))
            { //its in sustained connection ids.
                // Maps the name to the id of its most recent sender; when several processes share
                // a name, the last id wins.
                SEBSettings.sentDataByProcessIdAndName[processName] = processId;
                // Seeding zero lets the += below work for a name seen for the first time.
                if (!SEBSettings.sentDataByProcessName.ContainsKey(processName))
                {
                    SEBSettings.sentDataByProcessName[processName] = 0L;
                }
                if (!SEBSettings.totalDataSentByProcess.ContainsKey(processName))
                {
                    SEBSettings.totalDataSentByProcess[processName] = 0L;
                }

                
                lock (counterLock)
                {
                    SEBSettings.sentDataByProcessName[processName] += dataSize;
                    // Both maps grow by the same amount here.
                    SEBSettings.totalDataSentByProcess[processName] += dataSize;
                    Logger.AddVerbose("Sessions sent UDP/TCP data by  processName " + processName + " and size: " + dataSize + " and total sie is: " + SEBSettings.sentDataByProcessName[processName]);
                }
            }
            return false;
        }


        /// <summary>
        /// Receive-side twin of returnTraceDataPackets. It registers unknown ids the same way but
        /// writes the received-data maps.
        /// </summary>
        public bool returnTraceReceivedDataPackets(int processId, String processName, String processPath, int dataSize, Process process)
        {

            if (!SEBSettings.sustainedProcessIds.Contains(processId))
            {
                addNewSustainedProcessDuringTcpDataTrace(processId, processName, processPath); //adds the process to the sustained process id
            }

            if (SEBSettings.sustainedProcessIds.Contains(processId))
            { //its in sustained connection ids.

                SEBSettings.receivedDataByProcessIdAndName[processName] = processId;
                if (!SEBSettings.receivedDataByProcessName.ContainsKey(processName))
                {
                    SEBSettings.receivedDataByProcessName[processName] = 0L;
                }
                if (!SEBSettings.totalDataReceivedByProcess.ContainsKey(processName))
                {
                    SEBSettings.totalDataReceivedByProcess[processName] = 0L;
                }
               
                lock (counterLock)
                {
                    SEBSettings.receivedDataByProcessName[processName] += dataSize;
                    SEBSettings.totalDataReceivedByProcess[processName] += dataSize;
                }
                // Logs the per-name received total that now includes this event.
                Logger.AddVerbose("Sessions received UDP/TCP data by  processName " + processName + " and size: " + dataSize + "and total size is:" + SEBSettings.receivedDataByProcessName[processName]);
            }

            return false;

        }

        /// <summary>
        /// Registers a process id as sustained unless its name is whitelisted. Duplicate ids are
        /// rejected under counterLock, so an id is added only once even with concurrent callers.
        /// highDataProcessNames keeps the first name seen for each id, and highDataProcessPaths
        /// keeps the first path for each lower-cased name.
        /// </summary>
        public void addNewSustainedProcessDuringTcpDataTrace(int processId,String processName,String processPath) {
            string processNameLower = processName?.ToLowerInvariant();

            if (!string.IsNullOrEmpty(processNameLower) && SEBSettings.whiteListedProcess.Contains(processNameLower))
            {
                // Whitelisted names are never added, so the caller's second Contains check fails
                // and nothing is counted for them.
                return;
            }

            lock (counterLock)
            {
                // Checked again under the lock because callers test membership before taking it.
                if (SEBSettings.sustainedProcessIds.Contains(processId))
                {
                    return;
                }

                SEBSettings.sustainedProcessIds.Add(processId);
                // Set to 1 whenever a new id arrives for a name, so the entry for a name is 1
                // after every registration.
                SEBSettings.sustainedConnectionEntries[processName] = 1;

                if (!SEBSettings.highDataProcessNames.ContainsKey(processId))
                {
                    SEBSettings.highDataProcessNames.Add(processId, processName);
                }
                // Empty or null names get no path entry.
                if (!string.IsNullOrEmpty(processNameLower) && !SEBSettings.highDataProcessPaths.ContainsKey(processNameLower))
                {
                    SEBSettings.highDataProcessPaths.Add(processNameLower, processPath);
                }
            }
        }

        /// <summary>
        /// Path of the executable file that is associated with the running process, which was started by the system.
        /// </summary>
        /// <param name="process">Process</param>
        /// <returns>Path, which was used to run the process or empty, if operation access was denied or another error appears</returns>
        public string ProcessExecutablePath(Process process)
        { 
            // Tries Process.MainModule first, which can throw, for example when access to the
            // process is denied. It then falls back to a WMI Win32_Process query by id and returns
            // "" when neither gives a path.
            string result = null;

            try
            {
                result = process.MainModule.FileName;
                if (result != null)
                {
                    return result;
                }
            }
            catch
            {
                if (result != null)
                {
                    return result;
                }
                try
                {
                    // The id is an int, so the inserted text is only digits.
                    using (ManagementObjectSearcher searcher =
                      new ManagementObjectSearcher(
                        $"SELECT ExecutablePath, ProcessID FROM Win32_Process WHERE ProcessID={process.Id}"))
                    {
                        // The first row with a non-null ExecutablePath wins.
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            object value = obj["ExecutablePath"];
                            if (value != null)
                            {
                                return value.ToString();
                            }
                        }
                    }
                }
                catch
                {
                }
            }
            // Also reached when MainModule returned a null FileName without throwing.
            return "";
        }


        /// <summary>
        /// Return process name by its id from processes.
        /// </summary>
        /// <returns>Name of the process or empty</returns>
        public string GetExecutableProcessName(Process process)
        {

            // Reading ProcessName can throw for a process that has exited; the handlers' general
            // catch logs such errors.
            string result = process.ProcessName;
            if (result != null)
            {
                return result;
            }

            // The fallback lists every process and compares ids as strings; for example, id 1234
            // matches a ProcessID of "1234".
            ManagementObjectSearcher searcher =
                new ManagementObjectSearcher("SELECT ProcessID,Name FROM Win32_Process");
            foreach (ManagementObject obj in searcher.Get())
            {
                object pid = obj["ProcessID"];
                object name = obj["Name"];

                if (name != null)
                {
                    if (pid.ToString() == process.Id.ToString())
                    {
                        return name.ToString();
                    }
                }
            }
            // Returns "" when no row matches the id.
            return "";
        }
    }

    /// <summary>
    /// Pairs a process id with its name as the argument of sustainableConnectionDelegate.
    /// </summary>
    public class SustainableConnectionDelegateClass
    {
        public int ProcessId;
        public String ProcessName;

        /// <summary>
        /// The first argument is stored as ProcessId.
        /// </summary>
        public SustainableConnectionDelegateClass(int prohibitedProcessId, String processName) {
            ProcessId = prohibitedProcessId;
            ProcessName = processName;
        }


    }
}
