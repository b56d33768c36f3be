namespace ElmeVio
{
    /// <summary>
    /// One event for every exception nothing else caught: unhandled ones on any thread and faulted
    /// tasks whose exception was never observed.
    /// </summary>
    public static class MauiExceptions
    {
        public static event UnhandledExceptionEventHandler? UnhandledException;

        static MauiExceptions()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                UnhandledException?.Invoke(sender, args);
            };

            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                UnhandledException?.Invoke(sender!, new UnhandledExceptionEventArgs(args.Exception, false));
            };
        }
    }
}
