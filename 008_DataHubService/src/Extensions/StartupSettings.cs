namespace RENBETIX.Extensions.StartupSettings
{
    public static class StartupSettings
    {
        /// <summary>
        /// Makes the application folder the working folder, so relative paths of the settings
        /// (log configuration, SQLite file) point there however the process was started.
        /// </summary>
        public static void SetStartupSettings()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        }
    }
}
