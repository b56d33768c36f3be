// Stands in for Blazor.Bootstrap: the members every one of its components has.
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;

namespace BlazorBootstrap;

public abstract class BlazorBootstrapComponentBase : ComponentBase
{
    [Parameter] public string? Class { get; set; }

    [Parameter] public string? Style { get; set; }

    /// <summary>The id of the rendered element; a fresh one unless the parent gives one.</summary>
    [Parameter] public string? ElementId { get; set; } = "bb-" + Guid.NewGuid().ToString("N");

    public ElementReference ElementRef { get; set; }

    [Inject] protected IJSRuntime JS { get; set; } = default!;
}
