// Stands in for Blazor.Bootstrap: its service registration.
using BlazorBootstrap;

namespace Microsoft.Extensions.DependencyInjection;

public static class Config
{
    public static IServiceCollection AddBlazorBootstrap(this IServiceCollection services)
    {
        services.AddScoped<ToastService>();
        return services;
    }
}
