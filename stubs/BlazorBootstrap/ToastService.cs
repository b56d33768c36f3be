// Stands in for Blazor.Bootstrap: the service that hands toast messages to the Toasts on the page.
namespace BlazorBootstrap;

public class ToastService
{
    internal event Action<ToastMessage>? Notified;

    public void Notify(ToastMessage toastMessage) => Notified?.Invoke(toastMessage);
}
