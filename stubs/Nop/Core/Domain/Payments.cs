// Stand-in for part of nopCommerce (the host): the payment status, written from the plug-in's calls.
namespace Nop.Core.Domain.Payments;

public enum PaymentStatus { Pending, Paid }
