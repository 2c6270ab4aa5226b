// Stand-in for part of nopCommerce (the host): addresses, address settings and generic attributes, written from the plug-in's calls.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Common;

public class AddressSettings : ISettings
{
    public bool StreetAddress2Enabled { get; set; } = true;
}

public class Address : BaseEntity
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Company { get; set; }
    public int? CountryId { get; set; }
    public int? StateProvinceId { get; set; }
    public string City { get; set; }
    public string Address1 { get; set; }
    public string Address2 { get; set; }
    public string ZipPostalCode { get; set; }
    public string PhoneNumber { get; set; }
    public string FaxNumber { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>A key/value pair kept for any entity (KeyGroup is the entity's type name)</summary>
public class GenericAttribute : BaseEntity
{
    public int EntityId { get; set; }
    public string KeyGroup { get; set; }
    public string Key { get; set; }
    public string Value { get; set; }
    public int StoreId { get; set; }
}
