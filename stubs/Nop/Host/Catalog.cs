// Stand-in for nopCommerce's catalog, price, download, discount and tax services: products in memory, prices
// rounded to 2 decimals, no product attributes, no discounts, no tax.
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Discounts;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Data;

namespace Nop.Services.Catalog
{
    public class ProductService : IProductService
    {
        private readonly IRepository<Product> _productRepository;

        public ProductService(IRepository<Product> productRepository)
        {
            _productRepository = productRepository;
        }

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public Task<bool> HasAnyDownloadableProductAsync(int[] productIds) =>
            Task.FromResult(productIds != null && _productRepository.Table.Any(p => productIds.Contains(p.Id) && p.IsDownload));

        public async Task<IPagedList<Product>> SearchProductsAsync(int pageIndex = 0, int pageSize = int.MaxValue, bool showHidden = false)
        {
            var products = await _productRepository.GetAllAsync(query => query
                .Where(p => !p.Deleted && (showHidden || p.Published) && p.VisibleIndividually)
                .OrderBy(p => p.Id)
                .Skip(pageIndex * Math.Min(pageSize, 100000))
                .Take(pageSize));
            return new PagedList<Product>(products);
        }
    }

    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// The currency is ignored, and values are always rounded to two places with Math.Round's
        /// default to-even rule (2.345 gives 2.34), unlike the real service, which rounds by the
        /// currency's rounding type.
        /// </summary>
        public Task<decimal> RoundPriceAsync(decimal value, Currency currency = null) => Task.FromResult(Math.Round(value, 2));
    }

    /// <summary>Formats an amount (already in the working currency) with that currency's display locale.</summary>
    public class PriceFormatter : IPriceFormatter
    {
        private readonly IWorkContext _workContext;

        public PriceFormatter(IWorkContext workContext)
        {
            _workContext = workContext;
        }

        public static string FormatPrice(decimal price, Currency currency)
        {
            if (!string.IsNullOrEmpty(currency?.DisplayLocale))
                return price.ToString("C", new CultureInfo(currency.DisplayLocale));
            return $"{price.ToString("N", CultureInfo.InvariantCulture)} ({currency?.CurrencyCode})";
        }

        /// <summary>
        /// showCurrency and showTax are ignored, unlike the real formatter, which can add a tax
        /// suffix.
        /// </summary>
        public async Task<string> FormatPriceAsync(decimal price, bool showCurrency, bool showTax) =>
            FormatPrice(price, await _workContext.GetWorkingCurrencyAsync());

        public Task<string> FormatShippingPriceAsync(decimal price, bool showCurrency) => FormatPriceAsync(price, showCurrency, false);
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        /// <summary>
        /// Always null, unlike the real parser, which looks up the combination matching the
        /// attributes.
        /// </summary>
        public Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml, bool ignoreNonCombinableAttributes = true) =>
            Task.FromResult<ProductAttributeCombination>(null);
    }
}

namespace Nop.Services.Media
{
    public class DownloadService : IDownloadService
    {
        private readonly IRepository<Download> _downloadRepository;

        public DownloadService(IRepository<Download> downloadRepository)
        {
            _downloadRepository = downloadRepository;
        }

        public Task<Download> GetDownloadByGuidAsync(Guid downloadGuid) =>
            Task.FromResult(downloadGuid == Guid.Empty ? null : _downloadRepository.Table.FirstOrDefault(d => d.DownloadGuid == downloadGuid));
    }
}

namespace Nop.Services.Discounts
{
    public class DiscountService : IDiscountService
    {
        private readonly IRepository<Discount> _discountRepository;

        public DiscountService(IRepository<Discount> discountRepository)
        {
            _discountRepository = discountRepository;
        }

        /// <summary>
        /// Only the type filter applies; couponCode, discountName and showHidden are ignored,
        /// unlike the real service.
        /// </summary>
        public Task<IList<Discount>> GetAllDiscountsAsync(DiscountType? discountType = null, string couponCode = null, string discountName = null, bool showHidden = false) =>
            _discountRepository.GetAllAsync(query => query.Where(d => !discountType.HasValue || d.DiscountTypeId == (int)discountType.Value));

        /// <summary>
        /// Any non-null discount is valid, unlike the real check, which also tests requirements,
        /// dates and coupon codes.
        /// </summary>
        public Task<DiscountValidationResult> ValidateDiscountAsync(Discount discount, Customer customer) =>
            Task.FromResult(new DiscountValidationResult { IsValid = discount != null });

        public bool ContainsDiscount(IList<Discount> discounts, Discount discount) =>
            discounts?.Any(d => d.Id == discount?.Id) == true;

        /// <summary>The discount giving the greatest amount, limited to the amount itself.</summary>
        public List<Discount> GetPreferredDiscount(IList<Discount> discounts, decimal amount, out decimal discountAmount)
        {
            var result = new List<Discount>();
            discountAmount = decimal.Zero;
            foreach (var discount in discounts ?? new List<Discount>())
            {
                var value = Math.Min(amount, discount.UsePercentage ? amount * discount.DiscountPercentage / 100 : discount.DiscountAmount);
                if (value <= discountAmount)
                    continue;
                discountAmount = value;
                result = new List<Discount> { discount };
            }
            return result;
        }
    }
}

namespace Nop.Services.Tax
{
    public class TaxService : ITaxService
    {
        public Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, decimal.Zero));

        public Task<(decimal price, decimal taxRate)> GetShippingPriceAsync(decimal price, Customer customer) =>
            Task.FromResult((price, decimal.Zero));

        public Task<(decimal price, decimal taxRate)> GetPaymentMethodAdditionalFeeAsync(decimal price, bool includingTax, Customer customer) =>
            Task.FromResult((price, decimal.Zero));

        public Task<(decimal price, decimal taxRate)> GetCheckoutAttributePriceAsync(CheckoutAttribute ca, CheckoutAttributeValue cav, bool includingTax, Customer customer) =>
            Task.FromResult((cav?.PriceAdjustment ?? decimal.Zero, decimal.Zero));
    }
}
