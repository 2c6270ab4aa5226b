// Stand-in for part of nopCommerce (the host): the base validator of admin models and its rule helpers, written from the plug-in's calls.
using System.Net.Mail;
using FluentValidation;

namespace Nop.Web.Framework.Validators;

/// <summary>Base of the validators that MVC model validation runs on posted admin models (see AddNopWebFramework)</summary>
public abstract class BaseNopValidator<TModel> : AbstractValidator<TModel>;

public static class ValidatorExtensions
{
    /// <summary>Uses the awaited text (e.g. a localized resource) as the rule's message</summary>
    public static IRuleBuilderOptions<T, TProperty> WithMessageAwait<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule,
        Task<string> message) => rule.WithMessage(_ => message.GetAwaiter().GetResult());

    /// <summary>An empty value passes (NotEmpty checks that); any other must be one valid e-mail address</summary>
    public static IRuleBuilderOptions<T, string> IsEmailAddress<T>(this IRuleBuilder<T, string> rule) =>
        rule.Must(email => string.IsNullOrEmpty(email)
            || MailAddress.TryCreate(email, out var address) && address.Address == email.Trim());
}
