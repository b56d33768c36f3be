/*
 * Renders HUBErrorBoundary around a page whose button throws, then checks both ways out of the
 * warning bar in turn on the same rendered boundary. The first click shows the message and Dismiss
 * clears it without navigating. The second click shows it again and Retry clears it with a single
 * forced navigation. The constructor sets the process-wide culture and registers AnalyticsService
 * before anything renders, and Dispose restores the culture afterwards.
 */
using System.Globalization;
using Bunit;
using Bunit.TestDoubles;
using ElmeVio.APIServices;
using ElmeVio.Components;
using ElmeVio.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;

namespace ElmeVio.Tests.Shell;

/// <summary>
/// J12: a component's unhandled error inside HUBErrorBoundary (as MainLayout wraps the page) shows the warning bar,
/// whose Dismiss recovers in place and whose Retry reloads the page; the analytics go to the web API stand-in.
/// </summary>
[Collection("WebApis")]
public sealed class ErrorBoundaryTests : IDisposable
{
    /// <summary>
    /// Captured before the constructor replaces it, so Dispose can put back the culture that later
    /// tests in the process expect.
    /// </summary>
    private readonly CultureInfo _culture = CultureInfo.CurrentCulture;
    private readonly BunitContext _context = new();

    public ErrorBoundaryTests()
    {
        // AnalyticsService needs a culture with a region (RegionInfo).
        CultureInfo.CurrentCulture = new CultureInfo("en-GB");
        _context.Services.AddSingleton(new AnalyticsService());
    }

    public void Dispose()
    {
        _context.Dispose();
        CultureInfo.CurrentCulture = _culture;
    }

    /// <summary>A page whose button fails.</summary>
    private sealed class FailingPage : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "id", "fail");
            // The handler throws while the click is dispatched, which gives the surrounding
            // boundary the unhandled error it must catch.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create(this, () => throw new InvalidOperationException("Page failed")));
            builder.AddContent(3, "Fail");
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Single fails the test if no link, or more than one, carries the given text.
    /// </summary>
    private void Action(IRenderedComponent<HUBErrorBoundary> boundary, string text) =>
        boundary.FindAll("a.action-link").Single(a => a.TextContent == text).Click();

    [Fact]
    public void DismissRecoversInPlaceAndRetryReloadsThePage()
    {
        var boundary = _context.Render<HUBErrorBoundary>(p => p.AddChildContent<FailingPage>());
        var navigation = _context.Services.GetRequiredService<BunitNavigationManager>();

        boundary.Find("#fail").Click();
        Assert.Contains(Localizations.UnhandledException_Message, boundary.Markup);
        Action(boundary, Localizations.Dismiss);
        Assert.DoesNotContain(Localizations.UnhandledException_Message, boundary.Markup);
        // Dismiss recovers in place, so the navigation manager has recorded nothing yet.
        Assert.Empty(navigation.History);

        boundary.Find("#fail").Click();
        Assert.Contains(Localizations.UnhandledException_Message, boundary.Markup);
        Action(boundary, Localizations.Retry);
        Assert.DoesNotContain(Localizations.UnhandledException_Message, boundary.Markup);
        // Single also proves Retry made exactly one navigation. ForceLoad together with the base
        // URI means a full reload of the start address.
        var reload = Assert.Single(navigation.History);
        Assert.True(reload.Options.ForceLoad);
        Assert.Equal(navigation.BaseUri, navigation.Uri);
    }
}
