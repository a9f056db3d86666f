namespace SebWindowsClient.ConfigurationUtils
{
    public static class SEBClientInfo
    {
        /// <summary>The main window, set by the start.</summary>
        public static SebWindowsClientForm SebWindowsClientForm;
    }
}
