/*
 * Registers the plugin's PayPal services and a debug logger with the nopCommerce dependency
 * injection container at startup, while Configure adds nothing to the request pipeline.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Nop.Core.Infrastructure;

using MelveVo.Plugin.Payments.PayPalExpressCheckout;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;

namespace MelveVo.Plugin.Payments.PayPalStandardPro
{
    public class NopStartup : INopStartup
    {
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<IOrderTotalCalculationPayPalService, OrderTotalCalculationPayPalService>();
            services.AddScoped<IPayPalService, PayPalService>();
            // Each scope gets a new logger whose debug flag comes from the settings object, so
            // PayPalExpressCheckoutPaymentSettings must be resolvable or GetRequiredService
            // throws.
            services.AddScoped(serviceProvider => new ZENDATRALogger(serviceProvider.GetRequiredService<PayPalExpressCheckoutPaymentSettings>().showDebugInfo));
            services.AddSingleton<TestDataPlugin>();
        }

        public void Configure(IApplicationBuilder application)
        {
        }

        public int Order => 10;
    }
}
