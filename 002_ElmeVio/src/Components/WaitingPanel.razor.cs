/*
 * Renders a description heading above a row of four animated dots, in a full-size or compact
 * layout chosen by IsCompact. It then appends an inline style block that defines the layout
 * classes and the dot animation for both layouts. The two layouts differ only in heading level,
 * CSS classes and dot size.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace ElmeVio.Components
{
    /// <summary>
    /// A waiting animation panel composed of 4 dots moving from left to right with a description text, 
    /// there are two versions available - the full-size version or the compact version.
    /// </summary>
    public class WaitingPanel : ComponentBase
    {
        /// <summary>
        /// Exactly four empty child divs, matching the four nth-child rules in StyleMarkup. The
        /// extra compact class shrinks each dot to 7px and moves the bottom margin from the text to
        /// the dots.
        /// </summary>
        private const string CompactDotsMarkup = "<div class=\"lds-ellipsis compact\"><div></div><div></div><div></div><div></div></div>";

        private const string DotsMarkup = "<div class=\"lds-ellipsis\"><div></div><div></div><div></div><div></div></div>";

        /// <summary>
        /// The first dot scales in and the fourth scales out. The second and third slide 24px
        /// right, all on a 0.6s loop. The dots sit at 8, 8, 32 and 56px, so 24px is exactly the gap
        /// between neighbours, and the row seems to shift by one dot per cycle. Dot colour comes
        /// from the --mc-dark-blue custom property.
        /// </summary>
        private const string StyleMarkup = "<style>\r\n    .loading-text {\r\n        margin-left: auto;\r\n        margin-right: auto;\r\n        margin-top: auto;\r\n        margin-bottom: 1rem;\r\n        max-width: 440px;\r\n        word-wrap: break-word;\r\n    }\r\n\r\n    .loading-text.compact {\r\n        margin-bottom: 0px;\r\n    }\r\n\r\n        .loading-text.compact h5 {\r\n            font-size: 1rem;\r\n        }\r\n\r\n    .lds-ellipsis {\r\n        margin-left: auto;\r\n        margin-right: auto;\r\n        margin-top: 0.5rem;\r\n        margin-bottom: auto;\r\n        position: relative;\r\n        width: 80px;\r\n    }\r\n\r\n        .lds-ellipsis.compact {\r\n            margin-top: 0px;\r\n            margin-bottom: 1rem;\r\n        }\r\n\r\n    .lds-ellipsis div {\r\n        position: absolute;\r\n        width: 10px;\r\n        height: 10px;\r\n        background-color: var(--mc-dark-blue);\r\n        border-radius: 50%;\r\n        animation-timing-function: cubic-bezier(0, 1, 1, 0);\r\n    }\r\n\r\n        .lds-ellipsis.compact div {\r\n            width: 7px;\r\n            height: 7px;\r\n        }\r\n\r\n        .lds-ellipsis div:nth-child(1) {\r\n            left: 8px;\r\n            animation: lds-ellipsis1 0.6s infinite;\r\n        }\r\n\r\n        .lds-ellipsis div:nth-child(2) {\r\n            left: 8px;\r\n            animation: lds-ellipsis2 0.6s infinite;\r\n        }\r\n\r\n        .lds-ellipsis div:nth-child(3) {\r\n            left: 32px;\r\n            animation: lds-ellipsis2 0.6s infinite;\r\n        }\r\n\r\n        .lds-ellipsis div:nth-child(4) {\r\n            left: 56px;\r\n            animation: lds-ellipsis3 0.6s infinite;\r\n        }\r\n\r\n    @keyframes lds-ellipsis1 {\r\n        0% {\r\n            transform: scale(0);\r\n        }\r\n\r\n        100% {\r\n            transform: scale(1);\r\n        }\r\n    }\r\n\r\n    @keyframes lds-ellipsis3 {\r\n        0% {\r\n            transform: scale(1);\r\n        }\r\n\r\n        100% {\r\n            transform: scale(0);\r\n        }\r\n    }\r\n\r\n    @keyframes lds-ellipsis2 {\r\n        0% {\r\n            transform: translate(0, 0);\r\n        }\r\n\r\n        100% {\r\n            transform: translate(24px, 0);\r\n        }\r\n    }\r\n\r\n</style>";

        /// <summary>
        /// Whether the Waiting Animation should be in a single line instead of 4 - 1 line of text 4 lines for the animated dots.
        /// </summary>
        [Parameter]
        public bool IsCompact { get; set; } = false;

        /// <summary>
        /// A string to describe what is being waited for, the animation will always show; default is a single Space " ".
        /// </summary>
        [Parameter]
        public string DescriptionText { get; set; } = " ";

        /// <summary>
        /// Picks one of two layouts, then always appends the style block, so its classes resolve
        /// whichever layout is shown.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Compact uses a smaller h5, set to 1rem by the style block, and drops the text's
            // bottom margin so the heading and dots sit close together.
            if (IsCompact)
            {
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "d-flex flex-column h-100");
                builder.OpenElement(2, "div");
                builder.AddAttribute(3, "class", "loading-text compact");
                builder.OpenElement(4, "h5");
                builder.AddContent(5, DescriptionText);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(6, "\r\n        ");
                builder.AddMarkupContent(7, CompactDotsMarkup);
                builder.CloseElement();
            }
            else
            {
                // Sequence numbers 8 to 16 differ from the compact branch's 0 to 7, so toggling
                // IsCompact makes the renderer replace the panel rather than patch one layout into
                // the other.
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "d-flex flex-column h-100 align-content-center");
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "loading-text");
                builder.OpenElement(12, "h3");
                builder.AddAttribute(13, "style", "text-align: center;");
                // AddContent writes the description as plain text, not markup. The default single
                // space keeps the heading from being empty.
                builder.AddContent(14, DescriptionText);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(15, "\r\n        ");
                builder.AddMarkupContent(16, DotsMarkup);
                builder.CloseElement();
            }

            // Sequence 17 follows both branches, so the style element keeps the same place in the
            // diff whatever IsCompact is; each panel instance renders its own copy.
            builder.AddMarkupContent(17, StyleMarkup);
        }
    }
}
