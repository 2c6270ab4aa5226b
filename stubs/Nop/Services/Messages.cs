// Stand-in for part of nopCommerce (the host): admin notifications kept in TempData for the next page, written from the plug-in's calls.
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Services.Messages;

public interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);
    void WarningNotification(string message, bool encode = true);
    void ErrorNotification(string message, bool encode = true);
}

public enum NotifyType { Success, Warning, Error }

public record NotifyData(NotifyType Type, string Message, bool Encode);

/// <summary>Adds the notifications to the current request's TempData; a page shows them with Read(TempData)</summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor) : INotificationService
{
    public const string TempDataKey = "nop.notifications";

    /// <summary>The notifications kept so far (reading TempData lets them go after this request)</summary>
    public static IList<NotifyData> Read(ITempDataDictionary tempData) =>
        tempData?[TempDataKey] is string json ? JsonSerializer.Deserialize<List<NotifyData>>(json) : [];

    protected void Add(NotifyType type, string message, bool encode)
    {
        var httpContext = httpContextAccessor.HttpContext;
        var tempData = httpContext?.RequestServices.GetService<ITempDataDictionaryFactory>()?.GetTempData(httpContext);
        if (tempData == null)
            return;

        var notifications = Read(tempData);
        notifications.Add(new NotifyData(type, message, encode));
        tempData[TempDataKey] = JsonSerializer.Serialize(notifications);
    }

    public void SuccessNotification(string message, bool encode = true) => Add(NotifyType.Success, message, encode);

    public void WarningNotification(string message, bool encode = true) => Add(NotifyType.Warning, message, encode);

    public void ErrorNotification(string message, bool encode = true) => Add(NotifyType.Error, message, encode);
}
