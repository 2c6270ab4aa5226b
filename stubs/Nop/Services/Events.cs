// Stand-in for part of nopCommerce (the host): event consumers and the publisher that hands each event to them, written from the plug-in's calls.
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Events;
using Nop.Services.Logging;

namespace Nop.Services.Events;

public interface IConsumer<T>
{
    Task HandleEventAsync(T eventMessage);
}

/// <summary>Calls every registered IConsumer of the event's type; a consumer's error is logged and the others still run</summary>
public class EventPublisher(IServiceProvider serviceProvider) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                await serviceProvider.GetRequiredService<ILogger>().ErrorAsync(exception.Message, exception);
            }
        }
    }
}
