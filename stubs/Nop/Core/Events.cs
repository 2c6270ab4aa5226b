// Stand-in for part of nopCommerce (the host): the event publisher contract, written from the plug-in's calls.
namespace Nop.Core.Events;

public interface IEventPublisher
{
    /// <summary>Hands the event to every consumer registered for its type</summary>
    Task PublishAsync<TEvent>(TEvent @event);
}
