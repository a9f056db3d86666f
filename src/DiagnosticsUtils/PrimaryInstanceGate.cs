using System;
using System.Threading;
using System.Windows.Forms;
using SebWindowsClient.ConfigurationUtils;

namespace SebWindowsClient.DiagnosticsUtils
{
    /// <summary>
    /// Tells the one SEB process that is running the exam apart from every launch that followed it.
    ///
    /// <para>The gate is a named mutex held for the whole life of the process. The owner keeps it;
    /// every launch that finds it taken is secondary and stands down before touching shared state.
    /// When the gate itself fails, the process assumes it is primary.</para>
    /// </summary>
    internal static class PrimaryInstanceGate
    {
        // One well-known name, scoped to the current session by the Local\ prefix.
        private const string MutexName = "Local\\SebWindowsClient.PrimaryInstance";


        private static readonly object Gate = new object();
        private static Mutex _mutex;
        // Set by Evaluate and, on promotion, by TryPromote.
        private static bool _isPrimary = true;
        private static bool _evaluated;
        private static bool _skippedSecureDesktop;

        /// <summary>True when no earlier SEB process owns the exam on this desktop.</summary>
        internal static bool IsPrimary
        {
            get { lock (Gate) { return _isPrimary; } }
        }

        /// <summary>
        /// True when this process was recorded, via <see cref="NoteSecureDesktopSkipped"/>,
        /// as having skipped the secure desktop as a secondary instance.
        /// </summary>
        internal static bool SkippedSecureDesktopAsSecondary
        {
            get { lock (Gate) { return _skippedSecureDesktop; } }
        }

        /// <summary>
        /// Record that this process skipped the secure desktop as a secondary instance,
        /// without consulting the mutex.
        /// </summary>
        internal static void NoteSecureDesktopSkipped()
        {
            lock (Gate) { _skippedSecureDesktop = true; }
        }

        /// <summary>
        /// Re-reads the mutex and re-derives <see cref="IsPrimary"/>.
        ///
        /// <para>If the previous owner has released the mutex or died, this process becomes
        /// the primary instance. A live owner keeps it secondary. Never demotes.</para>
        /// </summary>
        internal static bool Recheck()
        {
            lock (Gate)
            {
                if (!_evaluated) Evaluate();
                if (!_isPrimary) TryPromote();
                return _isPrimary;
            }
        }

        /// <summary>
        /// Re-acquires the mutex once it is free. Cheap and non-blocking: a timeout of zero,
        /// so a still-owned exam costs one WaitOne attempt and nothing more.
        /// </summary>
        private static void TryPromote()
        {
            if (_mutex == null) return; // could not be opened at all; stay where we are
            try
            {
                if (_mutex.WaitOne(TimeSpan.Zero, false))
                {
                    _isPrimary = true;
                    Logger.AddInformation("PrimaryInstanceGate: the previous SEB instance released the exam between startup and now " +
                        "- this process is the primary after all.",
                    null, null, null);
                }
            }
            catch (AbandonedMutexException)
            {
                // The previous owner died without releasing; the mutex is now ours.
                _isPrimary = true;
                Logger.AddInformation("PrimaryInstanceGate: the previous SEB instance died without releasing the exam " +
                    "- this process is the primary after all.",
                null, null, null);
            }
            catch
            {
                // Anything else leaves the previous judgement in place.
            }
        }

        private static void Evaluate()
        {
            _evaluated = true;

            try
            {
                // Requested as initially owned: a newly created mutex belongs to this process
                // for its whole life.
                bool createdNew;
                _mutex = new Mutex(true, MutexName, out createdNew);
                if (createdNew)
                {
                    _isPrimary = true;
                    return;
                }

                // Someone else has it: this is a secondary process. Give the owner a moment first
                // anyway: a WaitOne that sees the mutex free means the previous exam has just
                // exited, and being that exam's successor is correct.
                try
                {
                    _isPrimary = _mutex.WaitOne(TimeSpan.FromMilliseconds(1500), false);
                }
                catch (AbandonedMutexException)
                {
                    // The owner died without releasing: the exam it was running is gone.
                    _isPrimary = true;
                }
            }
            catch (Exception ex)
            {
                // Fail open: a broken gate must not be able to stop a real exam from running.
                _isPrimary = true;
                try { Logger.AddInformation("PrimaryInstanceGate could not determine instance role, assuming primary: " + ex.Message, null, null, null); }
                catch { }
            }
        }

        /// <summary>
        /// Determines the instance role once and returns it.
        /// Returns false when this process is secondary and must stand down.
        /// </summary>
        internal static bool Initialize()
        {
            bool primary;
            lock (Gate)
            {
                if (!_evaluated) Evaluate();
                primary = _isPrimary;
            }

            // Logged AFTER the decision, never before it.
            try
            {
                if (!primary)
                {
                    Logger.AddInformation("Secondary SEB instance detected before startup work - skipping orphan-log archiving, the final-log upload and the secure-desktop switch. The running exam instance is untouched.", null, null, null);
                }
            }
            catch
            {
            }
            return primary;
        }
    }
}
