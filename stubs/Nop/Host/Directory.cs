// Stand-in for nopCommerce's CountryService, StateProvinceService, CurrencyService and StoreService, in memory.
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Directory
{
    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;

        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

        public Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode) =>
            Task.FromResult(string.IsNullOrEmpty(twoLetterIsoCode) ? null
                : _countryRepository.Table.FirstOrDefault(c => c.TwoLetterIsoCode.Equals(twoLetterIsoCode, StringComparison.InvariantCultureIgnoreCase)));
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;

        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => _stateProvinceRepository.GetByIdAsync(stateProvinceId);

        /// <summary>
        /// languageId is ignored and states are sorted by name only, while nopCommerce sorts by
        /// display order first and, for a languageId above zero, by the localized name.
        /// </summary>
        public Task<IList<StateProvince>> GetStateProvincesByCountryIdAsync(int countryId, int languageId = 0, bool showHidden = false) =>
            _stateProvinceRepository.GetAllAsync(query => query.Where(sp => sp.CountryId == countryId && (showHidden || sp.Published)).OrderBy(sp => sp.Name));
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        private readonly CurrencySettings _currencySettings;

        public CurrencyService(IRepository<Currency> currencyRepository, CurrencySettings currencySettings)
        {
            _currencyRepository = currencyRepository;
            _currencySettings = currencySettings;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public Task<Currency> GetCurrencyByCodeAsync(string currencyCode) =>
            Task.FromResult(string.IsNullOrEmpty(currencyCode) ? null
                : _currencyRepository.Table.FirstOrDefault(c => c.CurrencyCode.Equals(currencyCode, StringComparison.InvariantCultureIgnoreCase)));

        /// <summary>
        /// storeId is ignored and currencies are sorted by id only, while nopCommerce sorts by
        /// display order first and keeps only currencies mapped to the store when storeId is above
        /// zero.
        /// </summary>
        public Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0) =>
            _currencyRepository.GetAllAsync(query => query.Where(c => showHidden || c.Published).OrderBy(c => c.Id));

        /// <summary>Converts an amount of the primary store currency to the target currency with the rates of both.</summary>
        public async Task<decimal> ConvertFromPrimaryStoreCurrencyAsync(decimal amount, Currency targetCurrency)
        {
            ArgumentNullException.ThrowIfNull(targetCurrency);
            var primaryStoreCurrency = await GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            if (primaryStoreCurrency == null || primaryStoreCurrency.Id == targetCurrency.Id || amount == decimal.Zero)
                return amount;
            if (primaryStoreCurrency.Rate == decimal.Zero)
                throw new Nop.Core.NopException($"Exchange rate not found for currency [{primaryStoreCurrency.Name}]");
            return amount / primaryStoreCurrency.Rate * targetCurrency.Rate;
        }
    }
}

namespace Nop.Services.Stores
{
    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;

        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);

        public Task<IList<Store>> GetAllStoresAsync() => _storeRepository.GetAllAsync(query => query.OrderBy(s => s.Id));
    }
}
