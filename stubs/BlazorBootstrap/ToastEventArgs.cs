// Stands in for Blazor.Bootstrap: what a Toast reports when it is shown or hidden.
namespace BlazorBootstrap;

public class ToastEventArgs
{
    public ToastEventArgs(Guid id, string elementId)
    {
        Id = id;
        ElementId = elementId;
    }

    public Guid Id { get; }

    public string ElementId { get; }
}
