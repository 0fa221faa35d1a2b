using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Payments.PayPalExpressCheckout.Services
{
    /// <summary>
    /// Order total calculation service
    /// </summary>
    public interface IOrderTotalCalculationPayPalService
    {
        /// <summary>
        /// Gets shopping cart subtotal discount
        /// </summary>
        /// <param name="cart">List of shopping cart item</param>
        /// <param name="includingTax">A value indicating whether calculated amounts should include tax</param>
        /// <returns>Result</returns>
        Task<decimal> GetShoppingCartSubTotalDiscountAsync(IList<ShoppingCartItem> cart, bool includingTax);

        /// <summary>
        /// Gets shopping cart additional all totals
        /// </summary>
        /// <param name="shoppingCart">Cart</param>
        /// <returns>Result</returns>
        Task<(decimal subTotal, decimal? orderTotal)> GetShoppingCartAllTotalsAsync(IList<ShoppingCartItem> shoppingCart);
    }
}
