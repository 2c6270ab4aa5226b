// Stand-in for part of nopCommerce (the host): customers, their passwords and roles, written from the plug-in's calls.
using Nop.Core.Domain.Customers;
using Nop.Data;

namespace Nop.Services.Customers;

public interface ICustomerService
{
    Task<Customer> GetCustomerByEmailAsync(string email);
    Task InsertCustomerAsync(Customer customer);
    Task UpdateCustomerAsync(Customer customer);
    Task InsertCustomerPasswordAsync(CustomerPassword customerPassword);
    Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName);
    Task InsertCustomerRoleAsync(CustomerRole customerRole);
    Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping);
    Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role);
    Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false);
    Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true);
}

public class CustomerService(IRepository<Customer> customers, IRepository<CustomerPassword> passwords,
    IRepository<CustomerRole> roles, IRepository<CustomerCustomerRoleMapping> roleMappings) : ICustomerService
{
    /// <summary>The first customer with the e-mail (case-insensitive), deleted ones included</summary>
    public Task<Customer> GetCustomerByEmailAsync(string email) => Task.FromResult(string.IsNullOrWhiteSpace(email) ? null
        : customers.Table.Where(customer => string.Equals(customer.Email, email.Trim(), StringComparison.OrdinalIgnoreCase))
            .OrderBy(customer => customer.Id).FirstOrDefault());

    public Task InsertCustomerAsync(Customer customer) => customers.InsertAsync(customer);

    public Task UpdateCustomerAsync(Customer customer) => customers.UpdateAsync(customer);

    public Task InsertCustomerPasswordAsync(CustomerPassword customerPassword) => passwords.InsertAsync(customerPassword);

    public Task<CustomerRole> GetCustomerRoleBySystemNameAsync(string systemName) => Task.FromResult(string.IsNullOrEmpty(systemName) ? null
        : roles.Table.Where(role => role.SystemName == systemName).OrderBy(role => role.Id).FirstOrDefault());

    public Task InsertCustomerRoleAsync(CustomerRole customerRole) => roles.InsertAsync(customerRole);

    public Task AddCustomerRoleMappingAsync(CustomerCustomerRoleMapping roleMapping) => roleMappings.InsertAsync(roleMapping);

    public Task RemoveCustomerRoleMappingAsync(Customer customer, CustomerRole role) =>
        roleMappings.DeleteAsync(mapping => mapping.CustomerId == customer.Id && mapping.CustomerRoleId == role.Id);

    /// <summary>The customer's roles (active ones only unless showHidden)</summary>
    public Task<IList<CustomerRole>> GetCustomerRolesAsync(Customer customer, bool showHidden = false)
    {
        var roleIds = roleMappings.Table.Where(mapping => mapping.CustomerId == customer.Id).Select(mapping => mapping.CustomerRoleId).ToHashSet();
        return roles.GetAllAsync(query => query.Where(role => roleIds.Contains(role.Id) && (showHidden || role.Active)).OrderBy(role => role.Id));
    }

    /// <summary>
    /// A null customer gives false here, whereas nopCommerce throws ArgumentNullException; an empty
    /// role system name is not rejected either.
    /// </summary>
    public async Task<bool> IsInCustomerRoleAsync(Customer customer, string customerRoleSystemName, bool onlyActiveCustomerRoles = true) =>
        customer != null && (await GetCustomerRolesAsync(customer, !onlyActiveCustomerRoles)).Any(role => role.SystemName == customerRoleSystemName);
}
