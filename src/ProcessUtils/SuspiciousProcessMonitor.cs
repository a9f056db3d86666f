using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using SebWindowsClient.ConfigurationUtils;
using SebWindowsClient.DiagnosticsUtils;
using SebWindowsClient.XULRunnerCommunication;

namespace SebWindowsClient.ProcessUtils
{
	/// <summary>
	/// Records suspicious processes, counts repeated starts of the same image and marks images
	/// for termination on sight when enforcement allows it.
	/// 
	/// Findings are kept on separate axes:
	///  * suspicious processes       - an image observed with a piece of suspicious evidence;
	///  * repeatedly started processes - an image that has started more than once;
	///  * processes not able to kill  - images whose termination failed.
	/// 
	/// A process is normally only recorded when its executable image is NOT
	/// Authenticode-signed &amp; trusted; remote-access findings are the exception.
	/// </summary>
	internal static class SuspiciousProcessMonitor
	{
		// Upper bounds on what can accumulate between two inspections. They are there purely
		// to stop the recorder itself being a memory leak.
		private const int MaxTrackedImages = 256;
		private const int MaxEvidenceItems = 4;
		private const int MaxEvidenceDetailChars = 60;
		/// <summary>Distinct image keys counted on the restart axis.</summary>
		private const int MaxStartCountedImages = 1024;
		public const int MaxKillAttemptsPerImage = 3;

		private static readonly object Lock = new object();
		private static readonly Dictionary<string, SuspiciousProcess> Suspicious =
			new Dictionary<string, SuspiciousProcess>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, RepeatedlyStartedProcess> Restarts =
			new Dictionary<string, RepeatedlyStartedProcess>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, NotAbleToKillProcess> KillFailures =
			new Dictionary<string, NotAbleToKillProcess>(StringComparer.OrdinalIgnoreCase);

		// -- Enforcement --------------------------------------------------------------
		//
		// `Flagged` is the list acted on. The image key is what a process is matched on,
		// not the name it is currently wearing.

		private static readonly Dictionary<string, FlaggedProcessImage> Flagged =
			new Dictionary<string, FlaggedProcessImage>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, NetworkActivityState> NetworkActivity =
			new Dictionary<string, NetworkActivityState>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Images SEB has terminated itself, so a later restart of the same image can be counted as respawn-after-kill.</summary>
		private static readonly HashSet<string> TerminatedByUs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		// Unidentifiable restart loops already logged: noted once per image, without logging the
		// same unreadable process on every single tick of a busy system.
		private static readonly HashSet<string> LoggedUnidentifiableLoops =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, StartHistory> StartCounts =
			new Dictionary<string, StartHistory>(StringComparer.OrdinalIgnoreCase);
		/// <summary>Last reason enforcement was refused per image, so the same refusal is logged only once.</summary>
		private static readonly Dictionary<string, string> WithheldVerdicts =
			new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private static readonly HashSet<string> RemoteAccessFlagged =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private static readonly HashSet<string> EmptySet =
			new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		private static readonly Dictionary<string, BackgroundRetryTarget> BackgroundRetries =
			new Dictionary<string, BackgroundRetryTarget>(StringComparer.OrdinalIgnoreCase);

		private class StartHistory
		{
			public int Total;
			public readonly List<DateTime> Recent = new List<DateTime>();
		}

		internal class FlaggedProcessImage
		{
			public string Key;
			public string ImagePath;
			public string ProcessName;
			public string Reason;
			public string FlaggedAt;
		}

		private class NetworkActivityState
		{
			public long TotalBytes;
			public long SentBytes;
			public long ReceivedBytes;
			public int Intervals;
			public DateTime FirstActivity;
			public DateTime LastActivity;

			public int SpanSeconds
			{
				get
				{
					double seconds = (LastActivity - FirstActivity).TotalSeconds;
					return seconds <= 0 ? 0 : (int)seconds;
				}
			}
		}

		internal class BackgroundRetryTarget
		{
			public string Key;
			public string ImagePath;
			public string ProcessName;
			public string Reason;
			public int Attempts;
			public DateTime LastAttempt;
		}

		/// <summary>Smallest gap between two bursts of traffic for them to count as separate intervals.</summary>
		private static TimeSpan MinimumGapBetweenIntervals
		{
			get
			{
				double half = SEBSettings.traceDataCheckSeconds / 2.0d;
				return TimeSpan.FromMilliseconds(half < 1000 ? 1000 : half);
			}
		}

		private static string Timestamp()
		{
			return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
		}

		private static string KeyFor(string imagePath, string processNameLower)
		{
			return string.IsNullOrWhiteSpace(imagePath)
				? "name:" + (processNameLower ?? "<unknown>")
				: imagePath;
		}

		private static bool IsExamBrowserImage(ProcessClassification classification)
		{
			try
			{
				return classification != null
					&& !string.IsNullOrWhiteSpace(classification.ImagePath)
					&& SuspiciousProcessEnforcer.IsSebOrExamBrowserImage(classification.ImagePath);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// The gate every detection path goes through before a finding is recorded or
		/// logged. Three classes are suppressed rather than reported:
		///  * SEB/XULRunner itself;
		///  * Unidentifiable - the image could not be read, so no evidence backs an accusation;
		///  * signed &amp; trusted - unless `allowTrusted` is set.
		/// </summary>
		private static bool IsWorthReporting(ProcessClassification classification, bool allowTrusted)
		{
			if (classification == null || IsExamBrowserImage(classification))
			{
				return false;
			}
			if (classification.TrustClass == ProcessTrustClass.Unidentifiable)
			{
				lock (Lock)
				{
					unidentifiableObservations++;
				}
				return false;
			}
			return allowTrusted || !classification.IsTrusted;
		}

		/// <summary>
		/// The same determination `IsWorthReporting` makes, without counting the observation:
		/// used where a found process is merely a candidate for recording rather than
		/// evidence, so a read that was never going to be recorded does not inflate the
		/// "unidentifiable" diagnostic figure.
		/// </summary>
		private static bool WouldReport(ProcessClassification classification)
		{
			return classification != null
				&& !IsExamBrowserImage(classification)
				&& classification.TrustClass != ProcessTrustClass.Unidentifiable
				&& !classification.IsTrusted;
		}

		// How many observations IsWorthReporting turned away because the image could not be
		// read, for the diagnostics file. Guarded by Lock.
		private static int unidentifiableObservations;

		/// <summary>Observations turned away because the process's image could not be read.</summary>
		public static int UnidentifiableObservationCount
		{
			get
			{
				lock (Lock)
				{
					return unidentifiableObservations;
				}
			}
		}

		/// <summary>
		/// Records that a suspicious-looking process was observed with the named piece of evidence.
		/// Safe to call on any thread; it never throws.
		/// </summary>
		public static void RecordObservation(Process process, string processNameLower,
			string evidenceCategory, string evidenceDetail)
		{
			try
			{
				Upsert(ProcessClassifier.Classify(process), processNameLower, evidenceCategory, evidenceDetail);
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record a suspicious-process observation", null, e, null);
			}
		}

		/// <summary>Same as above, for a classification the caller already has.</summary>
		public static void RecordObservation(ProcessClassification classification, string processNameLower,
			string evidenceCategory, string evidenceDetail)
		{
			Upsert(classification, processNameLower, evidenceCategory, evidenceDetail);
		}

		/// <summary>Adds `category`/`detail` to the record's evidence, merging with an existing entry of the same category.</summary>
		private static void AddEvidence(SuspiciousProcess record, string category, string detail)
		{
			if (record == null || string.IsNullOrWhiteSpace(category))
			{
				return;
			}
			string entry = string.IsNullOrWhiteSpace(detail)
				? category
				: category + ": " + Truncate(detail, MaxEvidenceDetailChars);

			for (int i = 0; i < record.Evidence.Count; i++)
			{
				string existing = record.Evidence[i];
				if (existing != null && (string.Equals(existing, category, StringComparison.OrdinalIgnoreCase)
					|| existing.StartsWith(category + ":", StringComparison.OrdinalIgnoreCase)))
				{
					// Same category: keep the most recent instance rather than repeating it.
					record.Evidence[i] = entry;
					return;
				}
			}

			if (record.Evidence.Count < MaxEvidenceItems)
			{
				record.Evidence.Add(entry);
			}
		}

		private static string Truncate(string value, int maxChars)
		{
			if (string.IsNullOrEmpty(value) || value.Length <= maxChars)
			{
				return value;
			}
			return value.Substring(0, maxChars - 1) + "…";
		}

		private static SuspiciousProcess Upsert(ProcessClassification classification, string processNameLower,
			string evidenceCategory, string evidenceDetail)
		{
			return Upsert(classification, processNameLower, evidenceCategory, evidenceDetail, false);
		}

		private static SuspiciousProcess Upsert(ProcessClassification classification, string processNameLower,
			string evidenceCategory, string evidenceDetail, bool allowTrusted)
		{
			if (!IsWorthReporting(classification, allowTrusted))
			{
				return null;
			}
			try
			{
				string key = KeyFor(classification.ImagePath, processNameLower);
				string now = Timestamp();

				lock (Lock)
				{
					SuspiciousProcess record;
					if (!Suspicious.TryGetValue(key, out record))
					{
						if (Suspicious.Count >= MaxTrackedImages)
						{
							return null;
						}
						record = new SuspiciousProcess
						{
							ProcessName = processNameLower,
							FullPath = classification.ImagePath,
							TrustClass = classification.TrustClass.ToString(),
							Signer = classification.SignerName,
							InUserWritableLocation = classification.InUserWritableLocation,
							FirstSeenAt = now
						};
						Suspicious[key] = record;

						Logger.AddWarning(string.Format(
							"Suspicious process '{0}' ({1}) - {2}. Evidence: {3} {4}",
							processNameLower, classification.ImagePath ?? "<unreadable path>",
							classification.Describe(), evidenceCategory, evidenceDetail));
					}

					record.LastSeenAt = now;
					record.NoOfObservations++;
					AddEvidence(record, evidenceCategory, evidenceDetail);

					// If the same image has already been start-counted, keep that figure visible on the
					// suspicious record and stop duplicating it between the two lists.
					Restarts.Remove(key);
					StartHistory history;
					if (StartCounts.TryGetValue(key, out history))
					{
						record.NoOfTimesStarted = history.Total;
					}

					return record;
				}
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record a suspicious-process observation", null, e, null);
				return null;
			}
		}

		/// <summary>
		/// Records a remote-access observation and - when enforcement allows it - flags
		/// the process for termination. Unlike `RecordWindowObservation` this passes
		/// `allowTrusted: true`, so a validly signed remote-access binary is recorded too.
		/// </summary>
		public static bool RecordRemoteAccessObservation(ProcessClassification classification,
			string processNameLower, string evidenceDetail, string serviceName)
		{
			try
			{
				if (classification == null)
				{
					return false;
				}
				string detail = string.IsNullOrWhiteSpace(serviceName)
					? evidenceDetail
					: evidenceDetail + " [service " + serviceName + "]";
				SuspiciousProcess record = Upsert(classification, processNameLower,
					"remote-access", detail, true);
				if (record == null)
				{
					return false;
				}
				return Flag(classification, processNameLower, record,
					"remote-access behaviour - " + detail, false, false, true);
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record a remote-access observation", null, e, null);
				return false;
			}
		}

		/// <summary>
		/// Records a process that owns a window and flags it for termination when
		/// enforcement allows it. `evasionSignal` is passed through to enforcement as an
		/// independent corroboration.
		/// </summary>
		public static bool RecordWindowObservation(Process process, string processNameLower,
			string evidenceCategory, string evidenceDetail, bool evasionSignal)
		{
			try
			{
				ProcessClassification classification = ProcessClassifier.Classify(process);
				SuspiciousProcess record = Upsert(classification, processNameLower, evidenceCategory, evidenceDetail);
				if (record == null)
				{
					return false;
				}
				return Flag(classification, processNameLower, record, evidenceCategory, evasionSignal);
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record a window observation", null, e, null);
				return false;
			}
		}

		/// <summary>
		/// Accumulates network traffic of a reportable process and flags it for termination once
		/// its total bytes, number of separate intervals and time span all reach the configured
		/// trickle thresholds.
		/// </summary>
		public static bool RecordNetworkActivity(Process process, string processNameLower,
			long bytes, string direction)
		{
			if (bytes <= 0)
			{
				return false;
			}
			try
			{
				ProcessClassification classification = ProcessClassifier.Classify(process);
				if (!WouldReport(classification))
				{
					return false;
				}
				string key = KeyFor(classification.ImagePath, processNameLower);
				DateTime now = DateTime.Now;
				long total;
				int intervals;
				int spanSeconds;
				string evidence;
				lock (Lock)
				{
					NetworkActivityState state;
					if (!NetworkActivity.TryGetValue(key, out state))
					{
						if (NetworkActivity.Count >= MaxTrackedImages)
						{
							return false;
						}
						state = new NetworkActivityState { FirstActivity = now };
						NetworkActivity[key] = state;
					}
					state.TotalBytes += bytes;
					if (string.Equals(direction, "sent", StringComparison.OrdinalIgnoreCase))
					{
						state.SentBytes += bytes;
					}
					else
					{
						state.ReceivedBytes += bytes;
					}
					// Traffic closer together than the minimum gap belongs to the same interval,
					// so a trickle that flushes often is not counted as many intervals.
					if (state.Intervals == 0 || now - state.LastActivity >= MinimumGapBetweenIntervals)
					{
						state.Intervals++;
					}
					state.LastActivity = now;
					total = state.TotalBytes;
					intervals = state.Intervals;
					spanSeconds = state.SpanSeconds;
					evidence = string.Format("up {0}B/down {1}B", state.SentBytes, state.ReceivedBytes);
				}

				SuspiciousProcess record = Upsert(classification, processNameLower,
					"low-volume-network", evidence);
				if (record == null)
				{
					return false;
				}
				lock (Lock)
				{
					record.NetworkBytesTotal = total;
					record.NetworkActiveIntervals = intervals;
					record.NetworkActivitySpanSeconds = spanSeconds;
				}

				if (total < SEBSettings.suspiciousNetworkTrickleTotalBytes
					|| intervals < SEBSettings.suspiciousNetworkTrickleMinIntervals
					|| spanSeconds < SEBSettings.suspiciousNetworkTrickleMinSeconds)
				{
					return false;
				}

				return Flag(classification, processNameLower, record,
					string.Format("network-trickle {0}B/{1} intervals/{2}s",
						total, intervals, spanSeconds), false);
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record low-volume network activity", null, e, null);
				return false;
			}
		}

		/// <summary>
		/// Marks the image as something this monitor will kill on sight. Returns true on
		/// the transition into the flagged state.
		/// </summary>
		private static bool Flag(ProcessClassification classification, string processNameLower,
			SuspiciousProcess record, string reason, bool evasionSignal)
		{
			return Flag(classification, processNameLower, record, reason, evasionSignal, false);
		}

		private static bool Flag(ProcessClassification classification, string processNameLower,
			SuspiciousProcess record, string reason, bool evasionSignal, bool restartLoopSignal)
		{
			return Flag(classification, processNameLower, record, reason, evasionSignal,
				restartLoopSignal, false);
		}

		/// <summary>
		/// Asks the enforcer whether the image may be terminated. If not, the verdict is
		/// recorded as report-only and the refusal logged once per distinct reason; otherwise
		/// the image is added to the flagged list.
		/// </summary>
		private static bool Flag(ProcessClassification classification, string processNameLower,
			SuspiciousProcess record, string reason, bool evasionSignal, bool restartLoopSignal,
			bool remoteAccessSignal)
		{
			string key = KeyFor(classification.ImagePath, processNameLower);
			string refusal;
			if (!SuspiciousProcessEnforcer.MayTerminate(classification, processNameLower, evasionSignal,
				restartLoopSignal, remoteAccessSignal, out refusal))
			{
				bool notify;
				lock (Lock)
				{
					if (Flagged.ContainsKey(key))
					{
						return false;
					}
					record.Verdict = "report-only";
					record.VerdictReason = reason + " - NOT enforced: " + refusal;
					string previous;
					notify = !WithheldVerdicts.TryGetValue(key, out previous)
						|| !string.Equals(previous, refusal, StringComparison.Ordinal);
					if (notify)
					{
						WithheldVerdicts[key] = refusal;
					}
				}
				if (notify)
				{
					Logger.AddInformation(string.Format(
						"Suspicious process '{0}' ({1}) matched a termination rule ({2}) but is not enforceable: {3}",
						processNameLower, classification.ImagePath ?? "<unreadable path>", reason, refusal));
				}
				return false;
			}

			lock (Lock)
			{
				record.Verdict = "terminate";
				record.VerdictReason = reason;
				if (remoteAccessSignal && RemoteAccessFlagged.Count < MaxTrackedImages)
				{
					RemoteAccessFlagged.Add(key);
				}
				if (Flagged.ContainsKey(key))
				{
					return false;
				}
				if (Flagged.Count >= MaxTrackedImages)
				{
					return false;
				}
				Flagged[key] = new FlaggedProcessImage
				{
					Key = key,
					ImagePath = classification.ImagePath,
					ProcessName = processNameLower,
					Reason = reason,
					FlaggedAt = Timestamp()
				};
			}
			Logger.AddWarning(string.Format(
				"Process '{0}' ({1}) is now marked for termination on sight - {2}. {3}",
				processNameLower, classification.ImagePath ?? "<unreadable path>", reason,
				classification.Describe()));
			return true;
		}

		/// <summary>Whether the image was flagged on a remote-access finding.</summary>
		public static bool IsRemoteAccessFinding(string imagePath, string processNameLower)
		{
			if (string.IsNullOrWhiteSpace(imagePath))
			{
				return false;
			}
			lock (Lock)
			{
				return RemoteAccessFlagged.Contains(KeyFor(imagePath, processNameLower));
			}
		}

		public static bool IsFlaggedForTermination(string imagePath, string processNameLower)
		{
			if (string.IsNullOrWhiteSpace(imagePath))
			{
				return false;
			}
			lock (Lock)
			{
				return Flagged.ContainsKey(KeyFor(imagePath, processNameLower));
			}
		}

		/// <summary>Snapshot of the images currently marked for termination, for the enforcer.</summary>
		public static List<FlaggedProcessImage> SnapshotFlagged()
		{
			lock (Lock)
			{
				return Flagged.Values.Select(f => new FlaggedProcessImage
				{
					Key = f.Key, ImagePath = f.ImagePath, ProcessName = f.ProcessName,
					Reason = f.Reason, FlaggedAt = f.FlaggedAt
				}).ToList();
			}
		}

		public static void RecordTerminationOutcome(string imagePath, string processNameLower, bool succeeded)
		{
			string key = KeyFor(imagePath, processNameLower);
			if (succeeded)
			{
				lock (Lock)
				{
					if (TerminatedByUs.Count < MaxStartCountedImages)
					{
						TerminatedByUs.Add(key);
					}
				}
			}
			lock (Lock)
			{
				SuspiciousProcess record;
				if (!Suspicious.TryGetValue(key, out record))
				{
					return;
				}
				if (succeeded)
				{
					record.NoOfTimesTerminated++;
				}
				else
				{
					record.NoOfTimesTerminationFailed++;
				}
			}
		}

		/// <summary>
		/// Records an observed process "start" (a pid the previous scan had not seen running) and
		/// notes it on the repeatedly-started list once it has started more than once.
		/// </summary>
		public static bool RecordProcessStart(Process process, string processNameLower)
		{
			return RecordProcessStart(process, processNameLower, null);
		}

		/// <summary>
		/// As `RecordProcessStart`, for a caller that has already obtained the process's
		/// full image path by another route. A null hint falls back to `ProcessImagePath.GetSafe`.
		/// </summary>
		public static bool RecordProcessStart(Process process, string processNameLower, string hintedImagePath)
		{
			if (string.IsNullOrEmpty(processNameLower))
			{
				return false;
			}
			// The restart rule needs no classification: a loop of starts is reportable on its
			// own.
			bool remembered = false;
			try
			{
				string imagePath = ProcessImagePath.GetSafe(process, hintedImagePath);
				string key = KeyFor(imagePath, processNameLower);
				string now = Timestamp();

				remembered = CountStartAndApplyRestartRule(key, imagePath, processNameLower);

				// If a more specific detector has already accounted for this process, do not
				// also write a starts-only record of it.
				if (IsAccountedForElsewhere(processNameLower))
				{
					return remembered;
				}

				lock (Lock)
				{
					if (Suspicious.ContainsKey(key))
					{
						// Already recorded as suspicious: do not also list it on the restart axis.
						return remembered;
					}
					RepeatedlyStartedProcess record;
					if (!Restarts.TryGetValue(key, out record))
					{
						if (Restarts.Count >= MaxTrackedImages)
						{
							return remembered;
						}
						record = new RepeatedlyStartedProcess
						{
							ProcessName = processNameLower,
							FullPath = imagePath,
							FirstStartedAt = now
						};
						Restarts[key] = record;
					}
					record.NoOfTimesStarted++;
					record.LastStartedAt = now;

					// Only a "started more than once" process is noteworthy, so the trust lookup
					// (which costs a file open + a signature check) is deferred to that point.
					if (record.NoOfTimesStarted == 2)
					{
						ProcessClassification classification = ProcessClassifier.ClassifyImage(imagePath);
						record.TrustClass = classification.TrustClass.ToString();
						record.Signer = classification.SignerName;

						Logger.AddInformation(string.Format(
							"Process '{0}' ({1}) has started more than once - now being counted. {2}",
							processNameLower, imagePath ?? "<unreadable path>", classification.Describe()));
					}
				}
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record a process start", null, e, null);
			}
			return remembered;
		}

		/// <summary>
		/// Counts one start of the image and, once the restart threshold is reached, records
		/// the find and flags the image for termination. Returns whether the image was newly flagged.
		/// </summary>
		private static bool CountStartAndApplyRestartRule(string key, string imagePath, string processNameLower)
		{
			int totalStarts;
			int recentStarts;
			int windowSeconds = SEBSettings.suspiciousProcessRestartWindowSeconds;
			lock (Lock)
			{
				StartHistory history;
				if (!StartCounts.TryGetValue(key, out history))
				{
					if (StartCounts.Count >= MaxStartCountedImages)
					{
						return false;
					}
					history = new StartHistory();
					StartCounts[key] = history;
				}
				history.Total++;
				RecordRecentStart(history, DateTime.Now, windowSeconds);
				totalStarts = history.Total;
				recentStarts = windowSeconds > 0 ? history.Recent.Count : history.Total;

				SuspiciousProcess suspicious;
				if (Suspicious.TryGetValue(key, out suspicious))
				{
					suspicious.NoOfTimesStarted = totalStarts;
				}
				if (recentStarts < SEBSettings.suspiciousProcessRestartsToTerminate || Flagged.ContainsKey(key))
				{
					return false;
				}
			}
			if (string.IsNullOrWhiteSpace(imagePath))
			{
				NoteUnidentifiableRestartLoop(key, processNameLower, recentStarts, totalStarts, windowSeconds);
				return false;
			}
			ProcessClassification found = ProcessClassifier.ClassifyImage(imagePath);
			if (!WouldReport(found))
			{
				return false;
			}
			string reason = windowSeconds > 0
				? string.Format("restart-loop {0} starts in {1}s", recentStarts, windowSeconds)
				: string.Format("restart-loop {0} starts", totalStarts);
			SuspiciousProcess record = Upsert(found, processNameLower, "restarts",
				recentStarts + "/" + totalStarts);
			if (record == null)
			{
				return false;
			}
			// Respawn-after-kill is the strongest single behavioural signal SEB has: a process
			// it killed choosing to come back is not a coincidence.
			bool evasion = SEBSettings.treatRespawnAfterKillAsEvasion
				&& WasTerminatedBySeb(key);
			if (evasion)
			{
				Logger.AddWarning(string.Format(
					"Process '{0}' has come back after SEB terminated it ({1}) - treating the restart loop as evasion.",
					processNameLower, reason));
			}
			return Flag(found, processNameLower, record, reason, evasion, true);
		}

		/// <summary>
		/// Adds a start to the history, drops starts that fell out of the window and caps the
		/// list. Caller holds Lock.
		/// </summary>
		private static void RecordRecentStart(StartHistory history, DateTime now, int windowSeconds)
		{
			history.Recent.Add(now);
			if (windowSeconds > 0)
			{
				DateTime cutoff = now.AddSeconds(-windowSeconds);
				history.Recent.RemoveAll(t => t < cutoff);
			}
			int cap = SEBSettings.suspiciousProcessRestartsToTerminate;
			if (cap < 8)
			{
				cap = 8;
			}
			cap *= 4;
			if (history.Recent.Count > cap)
			{
				history.Recent.RemoveRange(0, history.Recent.Count - cap);
			}
		}

		/// <summary>
		/// Notes, once per image, a restart loop whose image could not be identified -
		/// reported in the findings file so it is visible, never killed, because there is
		/// nothing trustworthy to kill.
		/// Disabled when reportUnidentifiableRestartLoops is false.
		/// </summary>
		private static void NoteUnidentifiableRestartLoop(string key, string processNameLower,
			int recentStarts, int totalStarts, int windowSeconds)
		{
			if (!SEBSettings.reportUnidentifiableRestartLoops)
			{
				return;
			}
			try
			{
				lock (Lock)
				{
					RepeatedlyStartedProcess record;
					if (!Restarts.TryGetValue(key, out record))
					{
						if (Restarts.Count >= MaxTrackedImages)
						{
							return;
						}
						record = new RepeatedlyStartedProcess
						{
							ProcessName = processNameLower,
							FullPath = null,
							TrustClass = ProcessTrustClass.Unidentifiable.ToString(),
							FirstStartedAt = Timestamp()
						};
						Restarts[key] = record;
					}
					record.NoOfTimesStarted = totalStarts;
					record.LastStartedAt = Timestamp();
					record.ImageUnreadable = true;

					if (LoggedUnidentifiableLoops.Count >= MaxStartCountedImages
						|| !LoggedUnidentifiableLoops.Add(key))
					{
						return;
					}
				}
				Logger.AddWarning(string.Format(
					"Process '{0}' has started {1} time(s){2} but SEB cannot read its image - it cannot be identified or terminated safely. Reported only.",
					processNameLower, recentStarts,
					windowSeconds > 0 ? " within " + windowSeconds + "s" : string.Empty));
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record an unidentifiable restart loop", null, e, null);
			}
		}

		private static bool WasTerminatedBySeb(string key)
		{
			lock (Lock)
			{
				return TerminatedByUs.Contains(key);
			}
		}

		// ------------------------------------------------------------------------------

		private static bool IsAccountedForElsewhere(string processNameLower)
		{
			try
			{
				// Killed or kill-failed processes are already reported in
				// sebKilledProcesses / numberOfTimesProcessKilled; recording them again as
				// "restarted" double-counts one incident.
				if (Snapshot(SEBSettings.sebKilledProcesses).Contains(processNameLower))
				{
					return true;
				}
				if (SnapshotKeys(SEBSettings.numberOfTimesProcessKilled).Contains(processNameLower))
				{
					return true;
				}
				// Processes already reported for sending suspicious amounts of data.
				if (SnapshotHighDataSenderNames().Contains(processNameLower))
				{
					return true;
				}
				lock (SEBSettings.overlayDetectionLock)
				{
					if (SEBSettings.overlayDetections != null
						&& SEBSettings.overlayDetections.ContainsKey(processNameLower))
					{
						return true;
					}
				}
			}
			catch (Exception e)
			{
				Logger.AddVerbose(
					"Could not test whether '" + processNameLower + "' is already reported: " + e.Message);
			}
			return false;
		}

		private static HashSet<string> Snapshot(List<string> source)
		{
			if (source == null)
			{
				return EmptySet;
			}
			try
			{
				return new HashSet<string>(source.ToArray(), StringComparer.OrdinalIgnoreCase);
			}
			catch
			{
				return EmptySet;
			}
		}

		/// <summary>
		/// Sender process names whose suspicious-data total has reached
		/// suspiciousProcessDataTransferMinimumDataLimit.
		/// </summary>
		private static HashSet<string> SnapshotHighDataSenderNames()
		{
			ConcurrentDictionary<string, long> sent = SEBSettings.recentSentDataByProcessName;
			if (sent == null)
			{
				return EmptySet;
			}
			try
			{
				long minimum = SEBSettings.suspiciousProcessDataTransferMinimumDataLimit;
				HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (KeyValuePair<string, long> entry in sent.ToArray())
				{
					if (entry.Value >= minimum)
					{
						names.Add(entry.Key);
					}
				}
				return names;
			}
			catch
			{
				return EmptySet;
			}
		}

		private static HashSet<string> SnapshotKeys<TValue>(Dictionary<string, TValue> source)
		{
			if (source == null)
			{
				return EmptySet;
			}
			try
			{
				return new HashSet<string>(source.Keys.ToArray(), StringComparer.OrdinalIgnoreCase);
			}
			catch
			{
				return EmptySet;
			}
		}

		/// <summary>
		/// Clears the recent-start history of every image whose last start is older than
		/// four restart windows (at least an hour). Caller holds Lock.
		/// </summary>
		private static void PruneStartHistories()
		{
			try
			{
				int window = SEBSettings.suspiciousProcessRestartWindowSeconds;
				if (window <= 0)
				{
					return;
				}
				// Well clear of the window that counts, and never less than an hour.
				int keep = window * 4;
				if (keep < 3600)
				{
					keep = 3600;
				}
				DateTime cutoff = DateTime.Now.AddSeconds(-keep);
				foreach (KeyValuePair<string, StartHistory> entry in StartCounts)
				{
					StartHistory history = entry.Value;
					if (history.Recent.Count > 0 && history.Recent[history.Recent.Count - 1] < cutoff)
					{
						history.Recent.Clear();
					}
				}
			}
			catch (Exception e)
			{
				Logger.AddWarning("Failed to prune start histories", null, e);
			}
		}

		// ------------------------------------------------------------------------------

		/// <summary>
		/// Drops repeatedly-started entries whose process has since been accounted for on another
		/// axis (killed, high data transfer, overlay) or already recorded as suspicious, so the
		/// same incident is not counted on two axes.
		/// </summary>
		public static void Prune()
		{
			try
			{
				List<KeyValuePair<string, string>> entries;
				lock (Lock)
				{
					entries = Restarts
						.Select(kv => new KeyValuePair<string, string>(kv.Key, kv.Value.ProcessName))
						.ToList();
					PruneStartHistories();
				}
				List<string> remove = entries
					.Where(kv => IsAccountedForElsewhere(kv.Value))
					.Select(kv => kv.Key)
					.ToList();

				int removedCount = 0;
				lock (Lock)
				{
					foreach (string key in remove)
					{
						if (Restarts.Remove(key))
						{
							removedCount++;
						}
					}
					foreach (string key in Restarts.Keys.Where(Suspicious.ContainsKey).ToList())
					{
						if (Restarts.Remove(key))
						{
							removedCount++;
						}
					}
				}

				if (removedCount > 0)
				{
					Logger.AddVerbose(string.Format(
						"Pruned {0} restart record(s) now covered by another detector.", removedCount));
				}
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to prune the repeatedly-started process list", null, e, null);
			}
		}

		// ------------------------------------------------------------------------------
		// Termination-failure bookkeeping - notAbleToKillProcess
		// ------------------------------------------------------------------------------

		/// <summary>
		/// Whether the image still has termination attempts left, or has spent its budget and
		/// should be reported as notAbleToKillProcess instead of being killed again.
		/// </summary>
		public static bool MayAttemptKill(string imagePath, string processNameLower)
		{
			string key = KeyFor(imagePath, processNameLower);
			lock (Lock)
			{
				NotAbleToKillProcess record;
				return !KillFailures.TryGetValue(key, out record)
					|| record.NoOfAttempts < MaxKillAttemptsPerImage;
			}
		}

		public static void RecordKillFailure(string imagePath, string processNameLower, string reason)
		{
			try
			{
				string key = KeyFor(imagePath, processNameLower);
				string now = Timestamp();
				lock (Lock)
				{
					NotAbleToKillProcess record;
					if (!KillFailures.TryGetValue(key, out record))
					{
						if (KillFailures.Count >= MaxTrackedImages)
						{
							return;
						}
						record = new NotAbleToKillProcess
						{
							ProcessName = processNameLower,
							FullPath = imagePath,
							FirstFailedAt = now
						};
						KillFailures[key] = record;
					}
					record.NoOfAttempts++;
					record.LastFailedAt = now;
					record.Reason = reason;

					if (record.NoOfAttempts == MaxKillAttemptsPerImage)
					{
						record.GaveUp = true;
						Logger.AddWarning(string.Format(
							"Giving up on terminating '{0}' ({1}) after {2} attempts - reported as notAbleToKillProcess. Last reason: {3}",
							processNameLower, imagePath ?? "<unreadable path>", record.NoOfAttempts, reason));
					}
				}
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to record a kill failure", null, e, null);
			}
		}

		/// <summary>A kill that worked clears any earlier failures for the same image.</summary>
		public static void RecordKillSucceeded(string imagePath, string processNameLower)
		{
			string key = KeyFor(imagePath, processNameLower);
			lock (Lock)
			{
				KillFailures.Remove(key);
				// A later respawn of this image must be counted as respawn-after-kill.
				if (TerminatedByUs.Count < MaxStartCountedImages)
				{
					TerminatedByUs.Add(key);
				}
			}
		}

		public static int KillFailureAttempts(string imagePath, string processNameLower)
		{
			string key = KeyFor(imagePath, processNameLower);
			lock (Lock)
			{
				NotAbleToKillProcess record;
				return KillFailures.TryGetValue(key, out record) ? record.NoOfAttempts : 0;
			}
		}

		/// <summary>
		/// Whether a background retry is registered for this executable name.
		/// </summary>
		public static bool HasGivenUpOnName(string processName)
		{
			if (string.IsNullOrWhiteSpace(processName))
			{
				return false;
			}
			string name = processName.Trim();
			if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				name = name.Substring(0, name.Length - 4);
			}
			lock (Lock)
			{
				foreach (BackgroundRetryTarget target in BackgroundRetries.Values)
				{
					if (string.Equals(target.ProcessName, name, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
			}
			return false;
		}

		public static void RecordPromptSuppressed(string processName)
		{
			if (string.IsNullOrWhiteSpace(processName))
			{
				return;
			}
			string name = processName.Trim();
			if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
			{
				name = name.Substring(0, name.Length - 4);
			}
			lock (Lock)
			{
				NotAbleToKillProcess best = null;
				foreach (NotAbleToKillProcess record in KillFailures.Values)
				{
					if (string.Equals(record.ProcessName, name, StringComparison.OrdinalIgnoreCase)
						&& (best == null || record.NoOfAttempts > best.NoOfAttempts))
					{
						best = record;
					}
				}
				if (best != null)
				{
					best.PromptsSuppressed++;
				}
			}
		}

		/// <summary>
		/// Marks an image that could not be terminated for a deferred background retry.
		/// Safe to call more than once.
		/// </summary>
		public static void RegisterForBackgroundRetry(string imagePath, string processNameLower, string reason)
		{
			try
			{
				string key = KeyFor(imagePath, processNameLower);
				lock (Lock)
				{
					foreach (BackgroundRetryTarget target in BackgroundRetries.Values)
					{
						if (string.Equals(target.ProcessName, processNameLower,
							StringComparison.OrdinalIgnoreCase))
						{
							return;
						}
					}
					if (BackgroundRetries.ContainsKey(key))
					{
						return;
					}
					if (BackgroundRetries.Count >= MaxTrackedImages)
					{
						return;
					}
					BackgroundRetries[key] = new BackgroundRetryTarget
					{
						Key = key,
						ImagePath = imagePath,
						ProcessName = processNameLower,
						Reason = reason,
						Attempts = 0,
						LastAttempt = DateTime.MinValue
					};
				}
				Logger.AddInformation(string.Format(
					"Registered '{0}' ({1}) for background retry: {2}", processNameLower,
					imagePath ?? "<unreadable path>", reason));
			}
			catch (Exception e)
			{
				Logger.AddError("Failed to register a process for background retry", null, e, null);
			}
		}

		public static void UnregisterBackgroundRetry(string imagePath, string processNameLower)
		{
			lock (Lock)
			{
				BackgroundRetries.Remove(KeyFor(imagePath, processNameLower));
			}
		}

		/// <summary>Copies of the registered background-retry targets.</summary>
		internal static List<BackgroundRetryTarget> SnapshotBackgroundRetry()
		{
			lock (Lock)
			{
				return BackgroundRetries.Values.Select(t => new BackgroundRetryTarget
				{
					Key = t.Key, ImagePath = t.ImagePath, ProcessName = t.ProcessName,
					Reason = t.Reason, Attempts = t.Attempts, LastAttempt = t.LastAttempt
				}).ToList();
			}
		}

		/// <summary>Counts a deferred retry for one target image.</summary>
		internal static void RecordBackgroundRetryAttempt(string key)
		{
			lock (Lock)
			{
				BackgroundRetryTarget record;
				if (BackgroundRetries.TryGetValue(key, out record))
				{
					record.Attempts++;
					record.LastAttempt = DateTime.Now;
				}
			}
		}

		/// <summary>Snapshots of the tracked records, so a caller can filter and serialize freely without holding the lock.</summary>
		public static List<SuspiciousProcess> SnapshotSuspicious()
		{
			lock (Lock)
			{
				return Suspicious.Values
					.OrderByDescending(r => r.NoOfObservations)
					.Select(r => r.Clone())
					.ToList();
			}
		}

		public static List<RepeatedlyStartedProcess> SnapshotRepeatedlyStarted()
		{
			lock (Lock)
			{
				return Restarts.Values
					.Where(r => r.NoOfTimesStarted > 1)
					.OrderByDescending(r => r.NoOfTimesStarted)
					.Select(r => r.Clone())
					.ToList();
			}
		}

		public static List<NotAbleToKillProcess> SnapshotKillFailures()
		{
			List<NotAbleToKillProcess> snapshot;
			Dictionary<string, BackgroundRetryTarget> retryByImageName;
			lock (Lock)
			{
				snapshot = KillFailures.Values
					.OrderByDescending(r => r.NoOfAttempts)
					.Select(r => r.Clone())
					.ToList();
				// One deferred-retry target per executable name (most attempts wins), compared
				// case-insensitively, so each kill-failure row can show how many background
				// kills were later attempted for the same executable name.
				retryByImageName = new Dictionary<string, BackgroundRetryTarget>(StringComparer.OrdinalIgnoreCase);
				foreach (BackgroundRetryTarget target in BackgroundRetries.Values)
				{
					if (!string.IsNullOrEmpty(target.ProcessName))
					{
						BackgroundRetryTarget existing;
						if (!retryByImageName.TryGetValue(target.ProcessName, out existing)
							|| existing.Attempts < target.Attempts)
						{
							retryByImageName[target.ProcessName] = new BackgroundRetryTarget
							{
								Key = target.Key, ImagePath = target.ImagePath, ProcessName = target.ProcessName,
								Reason = target.Reason, Attempts = target.Attempts, LastAttempt = target.LastAttempt
							};
						}
					}
				}
			}
			foreach (NotAbleToKillProcess record in snapshot)
			{
				try
				{
					BackgroundRetryTarget target;
					if (!string.IsNullOrEmpty(record.ProcessName)
						&& retryByImageName.TryGetValue(record.ProcessName, out target))
					{
						record.BackgroundRetryAttempts = target.Attempts;
						record.LastBackgroundRetryAt = target.LastAttempt == DateTime.MinValue
							? string.Empty
							: target.LastAttempt.ToString("yyyy-MM-ddTHH:mm:ss");
					}
					if (!string.IsNullOrEmpty(record.ProcessName))
					{
						Process[] live = Process.GetProcessesByName(record.ProcessName);
						try
						{
							record.StillRunning = live.Length > 0;
						}
						finally
						{
							// GetProcessesByName allocates a Process handle apiece - dispose
							// them instead of leaking a handle per still-running process.
							foreach (Process p in live)
							{
								try
								{
									p.Dispose();
								}
								catch
								{
								}
							}
						}
					}
				}
				catch
				{
					// StillRunning is a diagnostic convenience, not evidence - never let it fail a report.
				}
			}
			return snapshot;
		}
	}
}
