namespace ElmeVio.Tests.Shell;

using ElmeVio;
using Microsoft.AspNetCore.Components;

/// <summary>
/// The header's back and forward arrows, through a NavigationManager handed in as Home does.
/// </summary>
public class PageHistoryStateTests
{
    /// <summary>
    /// Navigates in memory and raises LocationChanged, as the app's manager does.
    /// </summary>
    private sealed class TestNavigationManager : NavigationManager
    {
        public TestNavigationManager() => Initialize("http://app/", "http://app/");

        protected override void NavigateToCore(string uri, NavigationOptions options)
        {
            Uri = ToAbsoluteUri(uri).ToString();
            NotifyLocationChanged(false);
        }
    }

    [Fact]
    public async Task BackAndForwardRetraceTheVisitedPages()
    {
        var navigation = new TestNavigationManager();
        var history = new PageHistoryState();
        history.PassNavigationManager(navigation);
        navigation.NavigateTo("/printers");
        navigation.NavigateTo("/support");
        Assert.True(history.CanNavigateBack);
        Assert.False(history.CanNavigateForward);

        await history.NavigateBack();
        Assert.Equal("http://app/printers", navigation.Uri);
        await history.NavigateBack();
        Assert.Equal("http://app/", navigation.Uri);
        Assert.False(history.CanNavigateBack);

        // Home hands the manager in again each time it is shown; the history goes on.
        history.PassNavigationManager(navigation);
        await history.NavigateForward();
        Assert.Equal("http://app/printers", navigation.Uri);
        Assert.True(history.CanNavigateForward);

        // A new page after going back drops the pages ahead.
        navigation.NavigateTo("/carddesign");
        Assert.False(history.CanNavigateForward);
        await history.NavigateBack();
        Assert.Equal("http://app/printers", navigation.Uri);
        await history.NavigateBack();
        Assert.Equal("http://app/", navigation.Uri);
    }

    [Fact]
    public async Task APageBehaviourTakesOverTheBackArrowOnlyOnItsOwnPage()
    {
        var navigation = new TestNavigationManager();
        var history = new PageHistoryState();
        history.PassNavigationManager(navigation);
        navigation.NavigateTo("/printers/quickstart?Step=NamePrinter");
        navigation.NavigateTo("/printers/quickstart?Step=UpdateFirmware");

        // As Quickstart does: it moves the index and navigates itself, and returns false.
        var pagesGivenToBehaviour = new List<string>();
        history.SetBackBehaviour(previousPage =>
        {
            pagesGivenToBehaviour.Add(previousPage);
            history.JustPressedNavButtonTrue();
            history.DecrementIndex();
            navigation.NavigateTo(previousPage);
            return Task.FromResult(false);
        });

        await history.NavigateBack();
        Assert.Equal(["http://app/printers/quickstart?Step=NamePrinter"], pagesGivenToBehaviour);
        Assert.Equal("http://app/printers/quickstart?Step=NamePrinter", navigation.Uri);
        Assert.True(history.CanNavigateForward);

        await history.NavigateBack();
        Assert.Equal("http://app/", navigation.Uri);
        Assert.Equal(2, pagesGivenToBehaviour.Count);

        // Away from Quickstart the arrows work on their own.
        navigation.NavigateTo("/support");
        await history.NavigateBack();
        Assert.Equal("http://app/", navigation.Uri);
        Assert.Equal(2, pagesGivenToBehaviour.Count);
    }
}
