// The app keeps shared state in statics (Header.Instance, PrinterService.Instance, the database path,
// environment settings), so the test classes run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
