// Stand-in for part of nopCommerce (the host): the work context (who is working, in which language), written from the plug-in's calls.
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Data;

namespace Nop.Core;

public interface IWorkContext
{
    Task<Customer> GetCurrentCustomerAsync();
    Task<Language> GetWorkingLanguageAsync();
}

/// <summary>The admin is the first active customer in the administrators role, else the first customer</summary>
public class WorkContext(IRepository<Customer> customers, IRepository<CustomerRole> roles,
    IRepository<CustomerCustomerRoleMapping> roleMappings, IRepository<Language> languages) : IWorkContext
{
    public Task<Customer> GetCurrentCustomerAsync()
    {
        var adminRoleIds = roles.Table.Where(role => role.SystemName == NopCustomerDefaults.AdministratorsRoleName).Select(role => role.Id).ToList();
        var adminIds = roleMappings.Table.Where(mapping => adminRoleIds.Contains(mapping.CustomerRoleId)).Select(mapping => mapping.CustomerId).ToList();
        var all = customers.Table.Where(customer => !customer.Deleted).OrderBy(customer => customer.Id).ToList();

        return Task.FromResult(all.FirstOrDefault(customer => customer.Active && adminIds.Contains(customer.Id)) ?? all.FirstOrDefault());
    }

    public Task<Language> GetWorkingLanguageAsync()
    {
        return Task.FromResult(languages.Table.Where(language => language.Published)
            .OrderBy(language => language.DisplayOrder).ThenBy(language => language.Id).FirstOrDefault());
    }
}
