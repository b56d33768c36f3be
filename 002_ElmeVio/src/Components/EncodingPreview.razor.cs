using BlazorBootstrap;
using ElmeVio.Data.Encoding;
using ElmeVio.Resources;
using MagSharp.Enums;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Components;

public class EncodingPreview : ComponentBase
{
    /// <summary>
    /// Scope attribute matching the component's isolated stylesheet
    /// </summary>
    private const string ScopeAttribute = "b-bz6j2vffxv";

    [Parameter]
    public string? CssClass { get; set; }

    /// <summary>
    /// Tracks whether the encoding preview panel is collapsed
    /// </summary>
    private bool encodingPreviewCollapsed;

    private string track1Data = string.Empty;
    private string track2Data = string.Empty;
    private string track3Data = string.Empty;

    /// <summary>
    /// Sets encoding data for the encoding preview panel
    /// </summary>
    /// <param name="encodingData">The encoding data to preview</param>
    /// <param name="rowData">Optional row data for column matching</param>
    public void SetEncodingData(EncodingData encodingData, Dictionary<string, object?>? rowData = null)
    {
        // Row data decides which lookup is used: with row data the tracks are resolved per row,
        // otherwise they come from the single-card settings.
        if (rowData != null)
        {
            // The default coercivity value is passed, so the preview doesn't depend on the
            // coercivity the card is actually printed with.
            var encodingResult = EncodingService.GetEncodingOptionsForRow(encodingData, rowData, default(Coercivity));
            // A null result or a null track becomes an empty string, which the display code then
            // shows as the empty label.
            track1Data = encodingResult?.Track1 ?? string.Empty;
            track2Data = encodingResult?.Track2 ?? string.Empty;
            track3Data = encodingResult?.Track3 ?? string.Empty;
        }
        else
        {
            var encodingResult = EncodingService.GetEncodingOptionsForSingleCard(encodingData, default(Coercivity));
            track1Data = encodingResult?.Track1 ?? string.Empty;
            track2Data = encodingResult?.Track2 ?? string.Empty;
            track3Data = encodingResult?.Track3 ?? string.Empty;
        }

        // This is called from outside the render cycle, so without a re-render the panel would
        // keep showing the old tracks.
        StateHasChanged();
    }

    /// <summary>
    /// Gets the display text for a track, showing "(Empty)" when no data is present
    /// </summary>
    /// <param name="trackData">The track data</param>
    /// <returns>The text to display for the track</returns>
    private string GetTrackDisplayText(string trackData)
    {
        // Both null and empty count as no data, and a non-empty track is shown exactly as it is.
        return string.IsNullOrEmpty(trackData) ? $"({Localizations.Empty})" : trackData;
    }

    /// <summary>
    /// Gets the CSS class for a track based on whether it has data
    /// </summary>
    /// <param name="trackData">The track data</param>
    /// <returns>The CSS class for the track</returns>
    private string GetTrackCssClass(string trackData)
    {
        return string.IsNullOrEmpty(trackData) ? "encoding-track-empty" : "encoding-track-data";
    }

    /// <summary>
    /// Toggles the collapsed state of the encoding preview panel
    /// </summary>
    private void ToggleEncodingPreviewCollapsed()
    {
        // The next render flips the chevron and adds or removes the tracks.
        encodingPreviewCollapsed = !encodingPreviewCollapsed;
    }

    /// <summary>
    /// Gets the CSS class for the encoding preview panel based on collapsed state
    /// </summary>
    /// <returns>CSS class for the panel</returns>
    private string GetPanelCssClass()
    {
        var baseClass = "encoding-preview-panel";
        if (!string.IsNullOrEmpty(CssClass))
        {
            // Caller classes come after the base class, for example "encoding-preview-panel
            // my-panel collapsed".
            baseClass += " " + CssClass;
        }

        if (encodingPreviewCollapsed)
        {
            baseClass += " collapsed";
        }

        return baseClass;
    }

    /// <summary>
    /// Renders the panel header and, when expanded, the three tracks
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", GetPanelCssClass());
        // Hand-written render trees don't get the scope attribute added automatically, so every
        // element must add it itself or the isolated stylesheet won't match.
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "panel-header");
        builder.AddAttribute(5, ScopeAttribute);
        // Markup passed as a raw string is not touched by the renderer, so the scope attribute has
        // to be written into the string itself.
        builder.AddMarkupContent(6, $"<div class=\"header-left\" {ScopeAttribute}></div>");
        builder.AddMarkupContent(7, $"<div class=\"header-center\" {ScopeAttribute}><img src=\"ic_encoded-data.svg\" alt=\"Encoding Preview\" class=\"encoding-preview-icon\" draggable=\"false\" {ScopeAttribute}></div>");
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "header-right");
        builder.AddAttribute(10, ScopeAttribute);
        builder.OpenComponent<Icon>(11);
        builder.AddComponentParameter(12, "Name", encodingPreviewCollapsed ? IconName.ChevronDown : IconName.ChevronUp);
        builder.AddComponentParameter(13, "Class", "collapse-icon highlight-on-hover");
        builder.AddComponentParameter(14, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleEncodingPreviewCollapsed));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();

        // When collapsed, sequences 15 to 20 are left out of the tree altogether, so the track
        // elements are removed rather than hidden.
        if (!encodingPreviewCollapsed)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "tracks-container");
            builder.AddAttribute(17, ScopeAttribute);
            // Each track takes a different outer sequence number because the region wraps all of
            // its inner content under that one number.
            RenderTrack(builder, 18, Localizations.EncodingTrack1, track1Data);
            RenderTrack(builder, 19, Localizations.EncodingTrack2, track2Data);
            RenderTrack(builder, 20, Localizations.EncodingTrack3, track3Data);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Renders a single track row with its label and data
    /// </summary>
    private void RenderTrack(RenderTreeBuilder builder, int sequence, string label, string trackData)
    {
        // Opening a region gives the track its own sequence-number space, so the inner numbers 0
        // to 11 can repeat for all three tracks without colliding with each other or with the
        // outer sequence numbers.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "encoding-track");
        builder.AddAttribute(2, ScopeAttribute);

        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "encoding-track-label");
        builder.AddAttribute(5, ScopeAttribute);
        builder.AddContent(6, label);
        builder.AddContent(7, ":");
        builder.CloseElement();

        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", GetTrackCssClass(trackData));
        builder.AddAttribute(10, ScopeAttribute);
        builder.AddContent(11, GetTrackDisplayText(trackData));
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseRegion();
    }
}
