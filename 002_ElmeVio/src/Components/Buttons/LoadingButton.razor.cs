using BlazorBootstrap;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace ElmeVio.Components.Buttons
{
    /// <summary>
    /// A custom button that automatically handles the loading state specific to hub buttons.
    /// </summary>
    public class LoadingButton : ComponentBase
    {
        /// <summary>
        /// The callback to be handled when the button click event is raised.
        /// </summary>
        [Parameter]
        public EventCallback OnClick { get; set; }

        /// <summary>
        /// A bool value for if the button is disabled or not.
        /// </summary>
        [Parameter]
        public bool IsDisabled { get; set; } = false;

        /// <summary>
        /// A bool value for if the button is currently loading or not.
        /// </summary>
        [Parameter]
        public bool IsLoading { get; set; } = false;

        /// <summary>
        /// The button text that is show when the button is not loading.
        /// </summary>
        [Parameter]
        public string ButtonText { get; set; } = null!;

        /// <summary>
        /// The css class that will get applied to the button element, by default "action-btn action-btn-lg action-btn-lg-text-small".
        /// </summary>
        [Parameter]
        public string CssClass { get; set; } = "action-btn action-btn-lg action-btn-lg-text-small";

        /// <summary>
        /// The icon name used by the button when the button is not loading.
        /// </summary>
        [Parameter]
        public IconName IconName { get; set; }

        /// <summary>
        /// The id of the element used by the button component.
        /// </summary>
        [Parameter]
        public string? Id { get; set; } = null;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "button");
            builder.AddAttribute(1, "class", CssClass);
            // Wraps the parent's callback so the click is routed to it; disabled buttons raise no
            // click in the browser.
            builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnClick));
            builder.AddAttribute(3, "disabled", IsDisabled);
            // The fixed width keeps the button the same size when the spinner replaces the icon
            // and text, so the layout does not jump.
            builder.AddAttribute(4, "style", "width: 10em !important;");
            // A null Id is omitted from the element by the renderer rather than written as an
            // empty id.
            builder.AddAttribute(5, "id", Id);

            if (IsLoading)
            {
                builder.OpenComponent<Spinner>(6);
                builder.AddComponentParameter(7, "Type", SpinnerType.Dots);
                builder.AddComponentParameter(8, "Color", SpinnerColor.Light);
                builder.CloseComponent();
            }
            else
            {
                builder.OpenComponent<Icon>(9);
                builder.AddComponentParameter(10, "Name", IconName);
                builder.AddComponentParameter(11, "Class", "action-btn-lg-icon");
                builder.CloseComponent();
                builder.AddContent(12, ButtonText);
            }

            builder.CloseElement();
        }
    }

}
