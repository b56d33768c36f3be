namespace ElmeVio.Data
{
    /// <summary>
    /// Provides a base class for data repositories, supporting database file management and default path
    /// initialization.
    /// </summary>
    /// <remarks>RepositoryBase offers a static property for specifying the default database file path and
    /// an instance property for accessing or overriding the current database file location. Derived repository classes
    /// should use these properties to ensure consistent access to the application's database. The class is abstract and
    /// cannot be instantiated directly.</remarks>
    public abstract class RepositoryBase
    {
        /// <summary>
        /// Null or whitespace here means the DbPath getter falls back to DefaultDbPath.
        /// </summary>
        private string _dbPath = null;

        /// <summary>
        /// Gets or sets the default file system path to the Ralrovia database file.
        /// </summary>
        /// <remarks>Setting this property allows you to specify a custom location for the database file, which will
        /// be used as the default for all repository instances unless overridden.</remarks>
        public static string DefaultDbPath { get; set; } = null;

        /// <summary>
        /// Gets or sets the file system path to the database used by the repository.
        /// </summary>
        /// <remarks>If no path is specified, the default database path is used. Assigning a non-empty
        /// value changes the database location for subsequent operations.</remarks>
        public string DbPath
        {
            get
            {
                // An empty or whitespace-only override counts as unset, so assigning "" restores
                // the default path instead of clearing it.
                if (!string.IsNullOrWhiteSpace(_dbPath))
                    return _dbPath;
                return DefaultDbPath;
            }
            set => _dbPath = value;
        }
    }
}
