// Stand-in for nopCommerce's GenericAttributeService, AddressService and CustomerService: attributes keyed by
// entity type/id/key/store (simple values as text, complex ones as JSON), addresses and customers in memory.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Data;
using Nop.Services.Common;

namespace Nop.Services.Common
{
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;

        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        private GenericAttribute Find(BaseEntity entity, string key, int storeId) =>
            _genericAttributeRepository.Table.FirstOrDefault(ga => ga.EntityId == entity.Id && ga.KeyGroup == entity.GetType().Name &&
                ga.StoreId == storeId && ga.Key.Equals(key, StringComparison.InvariantCultureIgnoreCase));

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var attribute = Find(entity, key, storeId);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value) ||
                !StoredValueConverter.TryFromText(attribute.Value, typeof(TPropType), out var value) || value == null)
                return Task.FromResult(defaultValue);
            return Task.FromResult((TPropType)value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);
            var valueText = StoredValueConverter.ToText(value, typeof(TPropType));
            var attribute = Find(entity, key, storeId);
            if (attribute != null)
            {
                if (string.IsNullOrWhiteSpace(valueText))
                    await _genericAttributeRepository.DeleteAsync(attribute);
                else
                {
                    attribute.Value = valueText;
                    attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                    await _genericAttributeRepository.UpdateAsync(attribute);
                }
            }
            else if (!string.IsNullOrWhiteSpace(valueText))
            {
                await _genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = valueText,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
            }
        }
    }

    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;

        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);

        public async Task InsertAddressAsync(Address address)
        {
            ArgumentNullException.ThrowIfNull(address);
            address.CreatedOnUtc = DateTime.UtcNow;
            //some validation
            address.CountryId = address.CountryId == 0 ? null : address.CountryId;
            address.StateProvinceId = address.StateProvinceId == 0 ? null : address.StateProvinceId;
            await _addressRepository.InsertAsync(address);
        }

        public async Task UpdateAddressAsync(Address address)
        {
            ArgumentNullException.ThrowIfNull(address);
            address.CountryId = address.CountryId == 0 ? null : address.CountryId;
            address.StateProvinceId = address.StateProvinceId == 0 ? null : address.StateProvinceId;
            await _addressRepository.UpdateAsync(address);
        }
    }
}

namespace Nop.Services.Customers
{
    public class CustomerService : ICustomerService
    {
        private readonly IRepository<Customer> _customerRepository;
        private readonly IRepository<Address> _addressRepository;
        private readonly IRepository<CustomerAddressMapping> _customerAddressMappingRepository;
        private readonly IGenericAttributeService _genericAttributeService;

        public CustomerService(IRepository<Customer> customerRepository,
            IRepository<Address> addressRepository,
            IRepository<CustomerAddressMapping> customerAddressMappingRepository,
            IGenericAttributeService genericAttributeService)
        {
            _customerRepository = customerRepository;
            _addressRepository = addressRepository;
            _customerAddressMappingRepository = customerAddressMappingRepository;
            _genericAttributeService = genericAttributeService;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public Task<Customer> GetCustomerByGuidAsync(Guid customerGuid) =>
            Task.FromResult(customerGuid == Guid.Empty ? null : _customerRepository.Table.FirstOrDefault(c => c.CustomerGuid == customerGuid));

        public Task<Customer> GetCustomerByEmailAsync(string email) =>
            Task.FromResult(string.IsNullOrWhiteSpace(email) ? null
                : _customerRepository.Table.OrderBy(c => c.Id).FirstOrDefault(c => string.Equals(c.Email, email, StringComparison.InvariantCultureIgnoreCase)));

        /// <summary>
        /// The guest is marked by a flag only, while nopCommerce maps the new customer to the
        /// Guests role and throws when that role cannot be loaded.
        /// </summary>
        public async Task<Customer> InsertGuestCustomerAsync()
        {
            var customer = new Customer
            {
                CustomerGuid = Guid.NewGuid(),
                Active = true,
                IsGuest = true,
                CreatedOnUtc = DateTime.UtcNow
            };
            await _customerRepository.InsertAsync(customer);
            return customer;
        }

        public Task UpdateCustomerAsync(Customer customer) => _customerRepository.UpdateAsync(customer);

        /// <summary>
        /// Reads a flag on the customer and ignores onlyActiveCustomerRoles in this stub, while
        /// nopCommerce checks whether the customer holds the Guests role, by default counting only
        /// active roles.
        /// </summary>
        public Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
            Task.FromResult(customer?.IsGuest == true);

        /// <summary>
        /// As with IsGuestAsync, a flag is read here where nopCommerce checks the Administrators
        /// role.
        /// </summary>
        public Task<bool> IsAdminAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
            Task.FromResult(customer?.IsAdmin == true);

        public async Task<IList<Address>> GetAddressesByCustomerIdAsync(int customerId)
        {
            var addressIds = _customerAddressMappingRepository.Table.Where(m => m.CustomerId == customerId).Select(m => m.AddressId).ToList();
            return await _addressRepository.GetAllAsync(query => query.Where(a => addressIds.Contains(a.Id)));
        }

        public async Task InsertCustomerAddressAsync(Customer customer, Address address)
        {
            ArgumentNullException.ThrowIfNull(customer);
            ArgumentNullException.ThrowIfNull(address);
            if (_customerAddressMappingRepository.Table.Any(m => m.CustomerId == customer.Id && m.AddressId == address.Id))
                return;
            await _customerAddressMappingRepository.InsertAsync(new CustomerAddressMapping { CustomerId = customer.Id, AddressId = address.Id });
        }

        private async Task<Address> GetCustomerAddressAsync(int customerId, int? addressId)
        {
            if (addressId is not int id || !_customerAddressMappingRepository.Table.Any(m => m.CustomerId == customerId && m.AddressId == id))
                return null;
            return await _addressRepository.GetByIdAsync(id);
        }

        public Task<Address> GetCustomerBillingAddressAsync(Customer customer) =>
            GetCustomerAddressAsync(customer.Id, customer.BillingAddressId);

        public Task<Address> GetCustomerShippingAddressAsync(Customer customer) =>
            GetCustomerAddressAsync(customer.Id, customer.ShippingAddressId);

        public async Task ResetCheckoutDataAsync(Customer customer, int storeId, bool clearCouponCodes = false, bool clearCheckoutAttributes = false,
            bool clearRewardPoints = true, bool clearShippingMethod = true, bool clearPaymentMethod = true)
        {
            // clearCouponCodes is ignored in this stub, while nopCommerce clears the customer's
            // discount and gift card coupon codes when it is true.
            ArgumentNullException.ThrowIfNull(customer);
            if (clearCheckoutAttributes)
                await _genericAttributeService.SaveAttributeAsync<string>(customer, NopCustomerDefaults.CheckoutAttributes, null, storeId);
            if (clearRewardPoints)
                await _genericAttributeService.SaveAttributeAsync(customer, NopCustomerDefaults.UseRewardPointsDuringCheckoutAttribute, false, storeId);
            if (clearShippingMethod)
            {
                await _genericAttributeService.SaveAttributeAsync<Nop.Core.Domain.Shipping.ShippingOption>(customer, NopCustomerDefaults.SelectedShippingOptionAttribute, null, storeId);
                await _genericAttributeService.SaveAttributeAsync<Nop.Core.Domain.Shipping.ShippingOption>(customer, NopCustomerDefaults.OfferedShippingOptionsAttribute, null, storeId);
                await _genericAttributeService.SaveAttributeAsync<Nop.Core.Domain.Shipping.PickupPoint>(customer, NopCustomerDefaults.SelectedPickupPointAttribute, null, storeId);
            }
            if (clearPaymentMethod)
                await _genericAttributeService.SaveAttributeAsync<string>(customer, NopCustomerDefaults.SelectedPaymentMethodAttribute, null, storeId);
        }
    }
}
