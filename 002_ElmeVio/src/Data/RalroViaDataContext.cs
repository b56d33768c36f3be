namespace ElmeVio.Data
{
    using Microsoft.EntityFrameworkCore;
    using Microsoft.EntityFrameworkCore.ChangeTracking;
    using Microsoft.Maui;
    using ElmeVio.Notifications;

    /// <summary>
    /// Represents the database context for the RalroVia application, providing access to the underlying
    /// notification-related data tables and configuring the database connection and model relationships.
    /// </summary>
    /// <remarks>The RalroViaDataContext coordinates access to notification, error, update, and prompt
    /// notification tables, using Entity Framework Core to manage data operations. By default, it connects to a SQLite
    /// database stored in the common application data directory; another database file can be used by passing its
    /// path to the constructor. This class should be used to retrieve, add, update, and delete notification-related
    /// records within the application. It is designed for use with dependency injection and typically instantiated per
    /// operation or scoped to a unit of work. The class also defines the required primary key, a discriminator for the
    /// notification types and an index on the printer serial number.</remarks>
    public class RalroViaDataContext : DbContext
    {
        #region Vars
        /// <summary>
        /// Fixed when the context is built. OnConfiguring reads it to form the SQLite connection
        /// string.
        /// </summary>
        private readonly string _dbpath;
        #endregion

        #region Fields

        /// <summary>
        /// Gets or sets the collection of notifications in the database.
        /// </summary>
        /// <remarks>This property represents the database set of <see cref="NotificationBase"/> entities,
        /// allowing for querying, updating, and managing notifications in the database context.</remarks>
        public DbSet<NotificationBase> Notifications { get; set; }

        /// <summary>
        /// Gets or sets the collection of error notifications in the database.
        /// </summary>
        /// <remarks>Use this property to access and manage error notifications stored in the database.
        /// Changes to the collection are tracked and can be persisted using the database context.</remarks>
        public DbSet<ErrorNotification> ErrorNotifications { get; set; }

        /// <summary>
        /// Gets or sets the collection of update notifications in the database.
        /// </summary>
        /// <remarks>Use this property to access and manage update notifications related to printer or
        /// device events. The property provides a queryable set of <see cref="UpdateNotification"/> entities, allowing
        /// retrieval, modification, and persistence of update notification data within the database context.</remarks>
        public DbSet<UpdateNotification> UpdateNotifications { get; set; }

        /// <summary>
        /// Gets or sets the collection of prompt notifications in the database.
        /// </summary>
        /// <remarks>Use this property to access and manage prompt notifications stored in the database.
        /// Changes to the collection are tracked and can be persisted using the database context.</remarks>
        public DbSet<PromptNotification> PromptNotifications { get; set; }

        /// <summary>
        /// Gets or sets the file system path to the application data directory used by the RalroVia application.
        /// </summary>
        public static string AppDataPath { get; set; }


        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="RalroViaDataContext"/> class using the default database file
        /// path.
        /// </summary>
        /// <remarks>The database file is located in the Ralrovia Ltd folder within the common application
        /// data directory. Use this constructor to ensure the context connects to the standard database location
        /// required by the application.</remarks>
        public RalroViaDataContext()
        {
            // CommonApplicationData is shared by all users, not per-user. This differs from the
            // LocalApplicationData folder that Constants uses.
            Environment.SpecialFolder folder = Environment.SpecialFolder.CommonApplicationData;
            string path = Environment.GetFolderPath(folder);
            // The folder and file names here are written out as literals rather than taken from
            // Constants, so a rename has to be made in both places.
            _dbpath = Path.Combine(path, "Ralrovia Ltd", "ElmeVio.db");
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RalroViaDataContext"/> class using the specified database file
        /// path.
        /// </summary>
        /// <remarks>The caller must ensure that the specified file exists and is accessible. If the file
        /// does not exist, attempts to use the context may result in runtime errors.</remarks>
        /// <param name="dbPath">The full path to the ElmeVio database file. This path must point to a valid database file on disk.
        /// Cannot be null or empty.</param>
        public RalroViaDataContext(string dbPath)
        {
            // The FileInfo is never used. The path is not checked for existence here, and a
            // missing file only shows up when the database is first used.
            FileInfo fileName = new FileInfo(dbPath);
            _dbpath = dbPath;
        }

        /// <summary>
        /// Configures the database context to use SQLite with the specified connection string.
        /// </summary>
        /// <remarks>This method is called by Entity Framework Core to register the SQLite provider. The
        /// connection string is constructed using the current database path. Ensure that the database file exists and
        /// is accessible at the specified location before performing any database operations.</remarks>
        /// <param name="optionsBuilder">The builder used to configure the context's database options. Cannot be null.</param>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            try
            {
                base.OnConfiguring(optionsBuilder);
                // Every context is set up for SQLite with the path as a plain Data Source, with no
                // other connection options.
                optionsBuilder.UseSqlite($"Data Source={_dbpath}");
            }
            catch (Exception ex)
            {
                // Configuration errors are written to the console and swallowed. The context may
                // then have no provider, and the failure appears at its first query instead.
                Console.WriteLine(ex);
            }
        }

        /// <summary>
        /// Configures the entity relationships and key constraints for the database model during context creation.
        /// </summary>
        /// <remarks>This method is called by Entity Framework Core when the model for a context is being
        /// created. Overriding this method allows you to configure entity-specific behaviors, such as primary keys,
        /// indexes, and inheritance mappings, that cannot be specified through attributes. Always call the base
        /// implementation to ensure standard model configuration is preserved.</remarks>
        /// <param name="modelBuilder">The builder used to construct the model for the database context. Cannot be null.</param>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            base.OnModelCreating(modelBuilder);

            // All notification types share one table. The NotificationType column holds these
            // strings, so renaming one breaks the reading of rows already stored.
            modelBuilder.Entity<NotificationBase>().HasDiscriminator<string>("NotificationType").
            HasValue<ErrorNotification>("ErrorNotification").
            HasValue<UpdateNotification>("UpdateNotification").
            HasValue<PromptNotification>("PromptNotification");

            // Specify the primary key for the base class
            modelBuilder.Entity<NotificationBase>().HasKey(n => new { n.Id });

            // Index notifications by printer serial number
            modelBuilder.Entity<NotificationBase>()
                        .HasIndex("PrinterSerialNumber");

        }
    }
}
