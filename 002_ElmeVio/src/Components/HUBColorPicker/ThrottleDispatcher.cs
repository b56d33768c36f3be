namespace ElmeVio.Components.HUBColorPicker
{
    /// <summary>
    /// Runs actions at most once per interval. A call that arrives too soon does not run its own
    /// action at once: it waits out the interval and then runs the latest action handed in by then,
    /// so the last of a burst of calls is never lost. Calls made while one is waiting only replace
    /// the action and return at once.
    /// </summary>
    public class ThrottleDispatcher
    {
        private readonly int _intervalMs;
        private readonly object _lock = new();
        private Func<Task>? _pendingAction;
        private bool _waiting;
        private DateTime _nextRun = DateTime.MinValue;

        public ThrottleDispatcher(int intervalMs)
        {
            _intervalMs = intervalMs;
        }

        public async Task ThrottleAsync(Func<Task> action)
        {
            TimeSpan wait;
            lock (_lock)
            {
                _pendingAction = action;
                if (_waiting)
                {
                    return;
                }
                _waiting = true;
                wait = _nextRun - DateTime.UtcNow;
            }

            if (wait > TimeSpan.Zero)
            {
                await Task.Delay(wait);
            }

            Func<Task> next;
            lock (_lock)
            {
                next = _pendingAction!;
                _pendingAction = null;
                _waiting = false;
                _nextRun = DateTime.UtcNow.AddMilliseconds(_intervalMs);
            }
            await next();
        }
    }
}
