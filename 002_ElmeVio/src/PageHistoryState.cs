using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;

namespace ElmeVio;

/// <summary>
/// The back and forward history of the visited pages behind the header's arrows. Every navigation
/// of the NavigationManager handed in is recorded after the current index, dropping the forward
/// pages; the arrows move the index and navigate without recording. A page may take over what the
/// arrows do while it is shown (Quickstart moves between its steps this way).
/// </summary>
public class PageHistoryState
{
    private readonly List<string> _history = [];
    private int _index = -1;
    private bool _justPressedNavButton;
    private NavigationManager? _navigationManager;
    private Func<string, Task<bool>>? _backBehaviour;
    private Func<string, Task<bool>>? _forwardBehaviour;
    private string? _behaviourPath;

    public bool CanNavigateBack => _index > 0;

    public bool CanNavigateForward => _index < _history.Count - 1;

    /// <summary>
    /// Home calls this every time it is shown; the history starts with the page shown the first
    /// time, as the start page raises no LocationChanged.
    /// </summary>
    public void PassNavigationManager(NavigationManager navigationManager)
    {
        if (_navigationManager == navigationManager) return;
        if (_navigationManager != null) _navigationManager.LocationChanged -= OnLocationChanged;
        _navigationManager = navigationManager;
        _navigationManager.LocationChanged += OnLocationChanged;
        Record(navigationManager.Uri);
    }

    /// <summary>
    /// The behaviour gets the page the arrow leads to and returns whether the arrow should still
    /// navigate there itself. It applies only while the page that set it (its path) is shown.
    /// </summary>
    public void SetBackBehaviour(Func<string, Task<bool>> behaviour)
    {
        _backBehaviour = behaviour;
        _behaviourPath = CurrentPath;
    }

    public void SetForwardBehaviour(Func<string, Task<bool>> behaviour)
    {
        _forwardBehaviour = behaviour;
        _behaviourPath = CurrentPath;
    }

    /// <summary>
    /// The next navigation comes from an arrow, so it is not recorded as a new page.
    /// </summary>
    public void JustPressedNavButtonTrue() => _justPressedNavButton = true;

    public void IncrementIndex() => _index = Math.Min(_index + 1, _history.Count - 1);

    public void DecrementIndex() => _index = Math.Max(_index - 1, 0);

    public async Task NavigateBack()
    {
        if (!CanNavigateBack) return;
        var previousPage = _history[_index - 1];
        if (_backBehaviour != null && _behaviourPath == CurrentPath && !await _backBehaviour(previousPage)) return;
        JustPressedNavButtonTrue();
        DecrementIndex();
        _navigationManager!.NavigateTo(previousPage);
    }

    public async Task NavigateForward()
    {
        if (!CanNavigateForward) return;
        var nextPage = _history[_index + 1];
        if (_forwardBehaviour != null && _behaviourPath == CurrentPath && !await _forwardBehaviour(nextPage)) return;
        JustPressedNavButtonTrue();
        IncrementIndex();
        _navigationManager!.NavigateTo(nextPage);
    }

    private string? CurrentPath => _navigationManager == null ? null : new Uri(_navigationManager.Uri).AbsolutePath;

    private void OnLocationChanged(object? sender, LocationChangedEventArgs e)
    {
        if (_justPressedNavButton)
        {
            _justPressedNavButton = false;
            return;
        }
        Record(e.Location);
    }

    private void Record(string uri)
    {
        // Navigating to the page already shown adds no step to go back through.
        if (_index >= 0 && _history[_index] == uri) return;
        _history.RemoveRange(_index + 1, _history.Count - _index - 1);
        _history.Add(uri);
        _index = _history.Count - 1;
    }
}
