namespace Calvavio.ErcBasics
{
    /// <summary>
    /// Provides static basic information about the Ethno Room Control system.
    /// </summary>
    public static class BasicInfo
    {
        /// <summary>
        /// Gets the company name constant.
        /// </summary>
        public static string CompanyName => "Calvavio";

        /// <summary>
        /// Gets the directory name for core configuration files.
        /// </summary>
        public static string CoreConfigDir => "CoreConfig";

        /// <summary>
        /// Gets the directory name for work files.
        /// </summary>
        public static string WorkFilesDir => "WorkFiles";

        /// <summary>
        /// Gets the directory name for logging files.
        /// </summary>
        public static string LoggingDir => "Logging";

        /// <summary>
        /// Gets the directory name for room configuration files.
        /// </summary>
        public static string RoomsConfigDir => "Projects";

        /// <summary>
        /// Gets the directory name for history files.
        /// </summary>
        public static string HistoryDir => "History";

        /// <summary>
        /// Gets the name of a room configuration file.
        /// </summary>
        public static string RoomConfigurationFileName => "RoomConfiguration.erc";

        /// <summary>
        /// Gets or sets the base path where all Calvavio data, logs, and configs should be stored.
        /// </summary>
        public static string StorageBasePath { get; set; }

        /// <summary>
        /// Gets the name of the file containing project metadata.
        /// </summary>
        public static string MetadataFileName => "metadata.json";

        /// <summary>
        /// Gets the name of the Hue Bridge cache file.
        /// </summary>
        public static string HueBridgeCacheFileName => "HueBridgeCache.json";

        /// <summary>
        /// The postfix appended to names of automatically saved files.
        /// </summary>
        public static string AutoSavePostfix = "_autosave";
    }
}
