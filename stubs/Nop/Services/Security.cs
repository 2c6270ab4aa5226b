// Stand-in for part of nopCommerce (the host): password hashing, text encryption and permissions, written from the plug-in's calls.
using System.Security.Cryptography;
using System.Text;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Services.Customers;

namespace Nop.Services.Security;

public interface IEncryptionService
{
    string CreateSaltKey(int size);
    string CreatePasswordHash(string password, string saltkey, string passwordFormat);
    string EncryptText(string plainText, string encryptionPrivateKey = "");
}

public class EncryptionService : IEncryptionService
{
    /// <summary>Key used when none is given; it lives as long as the process</summary>
    private static readonly byte[] _processKey = RandomNumberGenerator.GetBytes(32);

    public string CreateSaltKey(int size) => Convert.ToBase64String(RandomNumberGenerator.GetBytes(size));

    /// <summary>Hex of the hash (SHA1, SHA256, SHA384 or SHA512) of password + salt</summary>
    public string CreatePasswordHash(string password, string saltkey, string passwordFormat)
    {
        var data = Encoding.UTF8.GetBytes(password + saltkey);
        var hash = passwordFormat?.ToUpperInvariant() switch
        {
            "SHA1" => SHA1.HashData(data),
            "SHA256" => SHA256.HashData(data),
            "SHA384" => SHA384.HashData(data),
            "SHA512" => SHA512.HashData(data),
            _ => throw new NopException($"Unknown password hash format '{passwordFormat}'")
        };
        return Convert.ToHexString(hash);
    }

    /// <summary>AES with a key derived from the private key; the IV is sent before the cipher text (base64)</summary>
    public string EncryptText(string plainText, string encryptionPrivateKey = "")
    {
        if (string.IsNullOrEmpty(plainText))
            return plainText;

        using var aes = Aes.Create();
        aes.Key = string.IsNullOrEmpty(encryptionPrivateKey) ? _processKey : SHA256.HashData(Encoding.UTF8.GetBytes(encryptionPrivateKey));
        var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(plainText), aes.IV);
        return Convert.ToBase64String([.. aes.IV, .. cipher]);
    }
}

public interface IPermissionService
{
    Task<bool> AuthorizeAsync(string permissionSystemName);
}

/// <summary>The stand-in grants every permission to the current customer when it is an active administrator, and none otherwise</summary>
public class PermissionService(IWorkContext workContext, ICustomerService customerService) : IPermissionService
{
    public async Task<bool> AuthorizeAsync(string permissionSystemName) =>
        !string.IsNullOrEmpty(permissionSystemName) && await workContext.GetCurrentCustomerAsync() is { Active: true, Deleted: false } customer &&
        await customerService.IsInCustomerRoleAsync(customer, NopCustomerDefaults.AdministratorsRoleName);
}
