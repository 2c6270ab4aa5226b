// Stand-in for part of nopCommerce (the host): the system log, which writes to the host's .NET logging, written from the plug-in's calls.
using Microsoft.Extensions.Logging;
using Nop.Core.Domain.Customers;

namespace Nop.Services.Logging;

public interface ILogger
{
    Task InformationAsync(string message, Exception exception = null, Customer customer = null);
    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

/// <summary>Writes each entry to the "Nop" log category of the host's logging</summary>
public class DefaultLogger(ILoggerFactory loggerFactory) : ILogger
{
    private readonly Microsoft.Extensions.Logging.ILogger _log = loggerFactory.CreateLogger("Nop");

    protected Task WriteAsync(LogLevel level, string message, Exception exception, Customer customer)
    {
        _log.Log(level, exception, "{Message}{Customer}", message, customer == null ? string.Empty : $" (customer {customer.Id})");
        return Task.CompletedTask;
    }

    public Task InformationAsync(string message, Exception exception = null, Customer customer = null) =>
        WriteAsync(LogLevel.Information, message, exception, customer);

    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null) =>
        WriteAsync(LogLevel.Error, message, exception, customer);
}
