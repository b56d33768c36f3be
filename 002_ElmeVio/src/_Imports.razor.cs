namespace ElmeVio
{
    /// <summary>
    /// This is an empty component that renders nothing.
    /// </summary>
    public class _Imports : Microsoft.AspNetCore.Components.ComponentBase
    {
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
        }
    }
}
