/*
 * Registers a scoped ToastService and a scoped PosApiClient whose HttpClient points at the given
 * API base address.
 */
using SelneVik.Shared.Services;
using Microsoft.Extensions.DependencyInjection;

namespace SelneVik.Shared.Clients
{
    public static class PosApiClientExtensions
    {
        public static IServiceCollection AddPosApiClient(this IServiceCollection services, string apiBaseUrl)
        {
            services.AddScoped<ToastService>();
            // Trims trailing slashes and adds one back, so "api//" becomes "api/" and relative
            // paths resolve beneath it.
            services.AddScoped(sp => new PosApiClient(
                new HttpClient { BaseAddress = new Uri(apiBaseUrl.TrimEnd('/') + "/") }, null, sp.GetService<ToastService>()));
            return services;
        }
    }
}
