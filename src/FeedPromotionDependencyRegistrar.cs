/*
 * Wires the plugin's PayPal order-total and PayPal services, plus a TestDataPlugin, into the
 * Autofac container.
 */
using Autofac;
using MelveVo.Plugin.Payments.PayPalExpressCheckout.Services;
using Nop.Core.Configuration;
using Nop.Core.Infrastructure;
using Nop.Core.Infrastructure.DependencyManagement;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout
{
    public class FeedPromotionDependencyRegistrar : IDependencyRegistrar
    {
        public void Register(ContainerBuilder builder, ITypeFinder typeFinder, NopConfig config)
        {
            // One instance per lifetime scope, so resolvers within the same scope share it.
            builder.RegisterType<OrderTotalCalculationPayPalService>().As<IOrderTotalCalculationPayPalService>().InstancePerLifetimeScope();

            builder.RegisterType<PayPalService>().As<IPayPalService>().InstancePerLifetimeScope();

            // A single container-wide TestDataPlugin, resolved by its concrete type.
            builder.RegisterType<TestDataPlugin>().As<TestDataPlugin>().SingleInstance();
        }
        /// <summary>
        /// Constant 10 is this registrar's sort value among registrars.
        /// </summary>
        public int Order
        {
            get { return 10; }
        }
    }
}
