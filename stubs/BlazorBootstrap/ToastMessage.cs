// Stands in for Blazor.Bootstrap: a message shown by a Toast.
namespace BlazorBootstrap;

public class ToastMessage
{
    public bool AutoHide { get; set; }

    public string? Heading { get; set; }

    public IconName? IconName { get; set; }

    public string? Message { get; set; }

    public string? Title { get; set; }

    public ToastType? Type { get; set; }
}
