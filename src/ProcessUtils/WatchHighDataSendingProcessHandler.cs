/*
 * Starts and stops a single shared HighDataSendingProcessWatchDog through static calls.
 */
namespace SebWindowsClient.ProcessUtils
{
    public static class WatchHighDataSendingProcessHandler
    {
        private static HighDataSendingProcessWatchDog _highDataSendingProcessWatchDog = null;

        public static void EnableHighDataSendingProcessHandler()
        {
            // Created on the first enable call only; a later enable starts the same instance
            // again. Disable stops the instance and drops it, so the next enable creates a new
            // one.
            if (_highDataSendingProcessWatchDog == null)
            {
                _highDataSendingProcessWatchDog = new HighDataSendingProcessWatchDog();
            }
            _highDataSendingProcessWatchDog.StartWatchDog();
        }

        public static void DisableHighDataSendingProcessHandler()
        {
            if (_highDataSendingProcessWatchDog != null)
            {
                _highDataSendingProcessWatchDog.StopWatchDog();
                _highDataSendingProcessWatchDog = null;
            }
        }
    }
}
