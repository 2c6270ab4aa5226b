/*
 * Turns one Kogan.com order into a nopCommerce order, with its addresses, order items, per-line
 * marketplace records, stock adjustments, notes and events. Cancelled and dispatched quantities
 * are first summed per line id. Fully cancelled lines are dropped from the sale, and every
 * remaining line must resolve to a product before anything is written. Amounts are converted into
 * the primary currency and split into incl/excl tax. Early exits save the marketplace record as
 * Skipped without creating anything in Nop. After the order insert, the record is saved as
 * Imported so the item rows can point at its Id.
 */
using System.Globalization;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
namespace MelveVo.Plugin.Marketplace.Kogan.Services {
    public partial class KoganManager {
        #region Order import

        /// <summary>
        /// Returns the saved marketplace record: Skipped for a fully cancelled order or an
        /// unmatched SKU, otherwise Imported with the new order id. Missing data throws to the
        /// caller.
        /// </summary>
        protected virtual async Task<KoganOrder> CreateOrderAsync(KoganAccount account, KoganOrderDto koganOrder, KoganOrder record)
        {
            var koganOrderId = koganOrder.Id.Trim();
            var store = KoganAccountService.GetStore(account);

            // ---------- cancellations & dispatch per product line ----------
            var cancelled = SumByLine((koganOrder.CancelledItems ?? new List<OrderItemCancellation>()).Select(cancellation => (cancellation.Id, cancellation.Quantity)));
            // Both maps are read with the trimmed line id everywhere below, so quantities for a
            // line are found whatever spacing the raw item id carries.
            var dispatched = SumByLine((koganOrder.DispatchedItems ?? new List<DispatchedLine>()).Select(dispatch => (dispatch.Id, dispatch.Quantity)));

            // All product lines (including fully cancelled ones, which are stored for reference)
            var allLines = (koganOrder.Items ?? new List<KoganOrderItemDto>())
                .Where(item => !string.IsNullOrWhiteSpace(item.Id) && item.Quantity > 0).ToList();

            // Lines that were actually sold (not fully cancelled)
            var lines = allLines.Where(item => cancelled.GetValueOrDefault(item.Id.Trim()) < item.Quantity).ToList();
            // A line is sold when its cancelled quantity is less than its ordered quantity. For
            // example, 3 ordered with 3 cancelled is dropped, and 3 ordered with 2 cancelled is
            // kept. When no line remains, the record is saved as Skipped with OrderId 0.
            if (!lines.Any())
                return await SaveOrderRecordAsync(account, record, koganOrder, KoganOrderImportStatus.Skipped, 0, KoganShipmentStatus.NotRequired, "Order fully cancelled - nothing to import");

            // This runs after the cancellation exit, so a fully cancelled order without an address
            // is skipped rather than failed.
            if (!HasAddress(koganOrder.ShippingAddress))
                throw new NopException("Order has no shipping address.");

            // ---------- currency ----------
            var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // A zero primary rate would make the division on the currency rate line fail.
            if (primaryCurrency == null || primaryCurrency.Rate == decimal.Zero)
                throw new NopException("Primary store currency rate is not available.");

            // A missing order currency falls back to the account's configured code.
            var currencyCode = koganOrder.Currency?.Trim().ToUpperInvariant() ?? account.CurrencyCode;
            var currency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
            // Dividing an order amount by this ratio converts it to the primary currency. With an
            // order currency rate of 1.5 and a primary rate of 1, a unit price of 30 becomes 20.
            // An unknown currency or a non-positive rate gives 1, so amounts pass through
            // unconverted.
            var currencyRate = currency != null && currency.Rate > decimal.Zero ? currency.Rate / primaryCurrency.Rate : decimal.One;

            // ---------- customer ----------
            var customer = await GetOrCreateCustomerAsync(account.VirtualCustomerEmail, account.StoreId);

            // ---------- resolve nop product + variant ----------
            var nopStore = await _storeService.GetStoreByIdAsync(account.StoreId);
            // Every line is resolved before any insert, so one unmatched SKU skips the whole order
            // instead of leaving a partial one.
            var products = new List<(KoganOrderItemDto line, Product product, ProductAttributeCombination combination)>();

            foreach (var line in lines)
            {
                // The converted, rounded incl-tax unit price is handed to the product lookup
                // together with the line.
                var priceInclTaxNorm = await NormalizePriceAsync(line.UnitPrice / currencyRate);
                var (product, combination) = await FindOrderItemProductAsync(account, line, priceInclTaxNorm);
                // Returning here writes only the marketplace record. No address, order or stock
                // change has happened yet.
                if (product == null)
                    return await SaveOrderRecordAsync(account, record, koganOrder, KoganOrderImportStatus.Skipped, 0, KoganShipmentStatus.NotRequired, "Matching Nop product/variant not found for SKU " + line.SellerSku);
                products.Add((line, product, combination));
            }

            // ---------- totals & taxes ----------
            var items = new List<(KoganOrderItemDto line, Product product, ProductAttributeCombination combination, int quantity, decimal priceInclTax, decimal priceExclTax, decimal baseExclTax)>();
            // Keyed by tax rate and kept in ascending order, so the TaxRates string lists rates
            // from lowest to highest.
            var taxRates = new SortedDictionary<decimal, decimal>();
            var itemTaxRates = new List<decimal>();

            // The tax map and the tax-rate list are both filled in item order.
            foreach (var (line, product, combination) in products)
            {
                // The quantity is positive because of the sold-line filter. For example, 5 ordered
                // with 2 cancelled gives 3.
                var quantity = line.Quantity - cancelled.GetValueOrDefault(line.Id.Trim());
                // Line total including tax in the primary currency, left unrounded here.
                var priceInclTax = line.UnitPrice / currencyRate * quantity;
                var (priceExclTax, taxRate) = await GetAmountExclTaxAsync(product, priceInclTax, customer);

                // A single-unit excl-tax amount, used later for the order item's UnitPriceExclTax.
                var (baseExclTax, _) = await GetAmountExclTaxAsync(product, line.UnitPrice / currencyRate, customer);

                items.Add((line, product, combination, quantity, priceInclTax, priceExclTax, baseExclTax));
                itemTaxRates.Add(taxRate);

                // Tax is rounded per line before it is added to its rate bucket. Zero rates and
                // zero amounts are not recorded.
                var tax = await NormalizePriceAsync(priceInclTax - priceExclTax);
                if (taxRate > decimal.Zero && tax > decimal.Zero)
                    taxRates[taxRate] = taxRates.GetValueOrDefault(taxRate) + tax;
            }

            // The marketplace shipping price is treated as including tax. A null price counts as
            // zero.
            var shippingInclTax = (koganOrder.TotalShippingPrice ?? decimal.Zero) / currencyRate;
            var shippingExclTax = shippingInclTax;
            if (shippingInclTax > decimal.Zero && _taxSettings.ShippingIsTaxable)
            {
                // Shipping reuses the first positive item rate. The tax service is asked only when
                // no item carries tax, and any exception from it leaves shipping untaxed.
                var taxRate = itemTaxRates.FirstOrDefault(rate => rate > decimal.Zero);
                if (taxRate == decimal.Zero)
                    try { (_, taxRate) = await _taxService.GetShippingPriceAsync(shippingInclTax, true, customer); } catch { taxRate = decimal.Zero; }

                if (taxRate > decimal.Zero)
                {
                    // At 10%, 11.00 incl tax gives 11 / 1.1 = 10.0000 excl tax, and 1.00 tax is
                    // added to the 10 bucket.
                    shippingExclTax = Math.Round(shippingInclTax / (decimal.One + taxRate / 100m), 4);
                    var tax = await NormalizePriceAsync(shippingInclTax - shippingExclTax);
                    if (tax > decimal.Zero)
                        taxRates[taxRate] = taxRates.GetValueOrDefault(taxRate) + tax;
                }
            }

            // The subtotals and total are unrounded sums. They are rounded only when stored on the
            // order.
            var subTotalInclTax = items.Sum(item => item.priceInclTax);
            var subTotalExclTax = items.Sum(item => item.priceExclTax);
            var orderTotal = subTotalInclTax + shippingInclTax;

            // ---------- addresses ----------
            var notes = new List<string>();
            // Notes raised while preparing the shipping address are posted as order notes after
            // the order exists.
            var shippingAddress = await PrepareAddressAsync(koganOrder.ShippingAddress, customer.Email, store, notes);
            // Both addresses are inserted before the order so their ids can be set on it.
            await _addressService.InsertAddressAsync(shippingAddress);

            // Uses the buyer address when it has content, otherwise the shipping address. Notes
            // from preparing the billing address are discarded.
            var billingSource = HasAddress(koganOrder.BuyerAddress) ? koganOrder.BuyerAddress : koganOrder.ShippingAddress;
            var billingAddress = await PrepareAddressAsync(billingSource, customer.Email, store, new List<string>());
            await _addressService.InsertAddressAsync(billingAddress);

            // ---------- order ----------
            var language = await GetOrderLanguageAsync(account.StoreId);
            // A missing or unparseable order date becomes the current time. This value is both the
            // creation date and the paid date.
            var placedOnUtc = ParseDate(koganOrder.OrderDateUtc) ?? DateTime.UtcNow;
            // Items cannot be empty here, so All is not trivially true. With 2 of 3 units
            // dispatched, not everything has shipped but something has, which gives
            // PartiallyShipped.
            var allItemsShipped = items.All(item => dispatched.GetValueOrDefault(item.line.Id.Trim()) >= item.quantity);
            var anyShipped = items.Any(item => dispatched.GetValueOrDefault(item.line.Id.Trim()) > 0);

            OrderStatus orderStatus;
            ShippingStatus shippingStatus;
            KoganShipmentStatus shipmentStatus;
            if (!allItemsShipped)
            {
                (orderStatus, shippingStatus, shipmentStatus) = anyShipped
                    ? (OrderStatus.Processing, ShippingStatus.PartiallyShipped, KoganShipmentStatus.WaitingForShipment)
                    : (OrderStatus.Processing, ShippingStatus.NotYetShipped, KoganShipmentStatus.WaitingForShipment);
            }
            else
            {
                // When every sold unit is already dispatched, the order is complete and no
                // shipment is awaited on the marketplace side.
                orderStatus = OrderStatus.Complete;
                shippingStatus = ShippingStatus.Shipped;
                shipmentStatus = KoganShipmentStatus.NotRequired;
            }

            // OrderTax rounds the unrounded item and shipping tax differences, while TaxRates
            // holds per-line rounded sums formatted as "rate:amount;". The two can therefore
            // differ by rounding. Payment is always recorded as Paid.
            var order = new Order
            {
                StoreId = account.StoreId,
                OrderGuid = Guid.NewGuid(),
                CustomerId = customer.Id,
                CustomerLanguageId = language.Id,
                CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
                CustomerIp = KoganDefaults.PluginName,
                OrderSubtotalInclTax = await NormalizePriceAsync(subTotalInclTax),
                OrderSubtotalExclTax = await NormalizePriceAsync(subTotalExclTax),
                OrderSubTotalDiscountInclTax = decimal.Zero,
                OrderSubTotalDiscountExclTax = decimal.Zero,
                OrderShippingInclTax = await NormalizePriceAsync(shippingInclTax),
                OrderShippingExclTax = await NormalizePriceAsync(shippingExclTax),
                PaymentMethodAdditionalFeeInclTax = decimal.Zero,
                PaymentMethodAdditionalFeeExclTax = decimal.Zero,
                TaxRates = taxRates.Aggregate(string.Empty, (current, next) => $"{current}{next.Key.ToString(CultureInfo.InvariantCulture)}:{next.Value.ToString(CultureInfo.InvariantCulture)};"),
                OrderTax = await NormalizePriceAsync(subTotalInclTax - subTotalExclTax + shippingInclTax - shippingExclTax),
                OrderTotal = await NormalizePriceAsync(orderTotal),
                RefundedAmount = decimal.Zero,
                OrderDiscount = decimal.Zero,
                CheckoutAttributeDescription = string.Empty,
                CheckoutAttributesXml = string.Empty,
                CustomerCurrencyCode = currency?.CurrencyCode ?? currencyCode,
                CurrencyRate = currencyRate,
                AffiliateId = 0,
                OrderStatus = orderStatus,
                AllowStoringCreditCardNumber = false,
                CardType = string.Empty,
                CardName = string.Empty,
                CardNumber = string.Empty,
                MaskedCreditCardNumber = string.Empty,
                CardCvv2 = string.Empty,
                CardExpirationMonth = string.Empty,
                CardExpirationYear = string.Empty,
                PaymentMethodSystemName = KoganDefaults.PaymentMethodSystemName,
                PaymentStatus = PaymentStatus.Paid,
                PaidDateUtc = placedOnUtc,
                BillingAddressId = billingAddress.Id,
                ShippingAddressId = shippingAddress.Id,
                ShippingStatus = shippingStatus,
                ShippingMethod = KoganDefaults.ShippingMethod,
                PickupInStore = false,
                ShippingRateComputationMethodSystemName = KoganDefaults.ShippingRateComputationMethodSystemName,
                CustomValuesXml = null,
                VatNumber = string.Empty,
                CreatedOnUtc = placedOnUtc,
                CustomOrderNumber = string.Empty
            };
            // The insert assigns order.Id, which the record, the custom number and the items all
            // depend on.
            await _orderService.InsertOrderAsync(order);

            // Save the marketplace order record now that the Nop order exists
            record = await SaveOrderRecordAsync(account, record, koganOrder, KoganOrderImportStatus.Imported, order.Id, shipmentStatus);

            // The custom number formatter takes the order after insert, so the number is generated
            // here and saved with a second update.
            order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
            await _orderService.UpdateOrderAsync(order);

            // If the store lookup returns null, the fulfilment country is written as empty text.
            await AddOrderNoteAsync(order.Id, $"Kogan.com order {koganOrder.OrderLabel} ({koganOrderId}). Currency {currencyCode}. Fulfilment: {store?.CountryName}.");
            var deliverBy = ParseDate(koganOrder.DeliverByDateUtc);
            if (deliverBy != null)
                await AddOrderNoteAsync(order.Id, "Kogan.com deliver by date: " + deliverBy.Value.ToString(KoganDefaults.Timestamp, CultureInfo.InvariantCulture) + " (UTC).");
            if (!string.IsNullOrWhiteSpace(koganOrder.SpecialInstructions))
                await AddOrderNoteAsync(order.Id, "Kogan.com special instructions: " + koganOrder.SpecialInstructions.Trim());
            if (!string.IsNullOrWhiteSpace(koganOrder.PrivateNotes))
                await AddOrderNoteAsync(order.Id, "Kogan.com private notes: " + koganOrder.PrivateNotes.Trim());
            if (currency == null)
                await AddOrderNoteAsync(order.Id, "Kogan.com used the " + currencyCode + " currency which does not exist in Nop. The store primary currency was used instead; please check currency rates.");
            // The Nop total is converted back by multiplying with the rate, so the comparison
            // happens in the order's currency. Differences up to 0.01 are tolerated.
            if (koganOrder.TotalPrice != null && Math.Abs(koganOrder.TotalPrice.Value - orderTotal * currencyRate) > 0.01m)
                await AddOrderNoteAsync(order.Id, string.Format(CultureInfo.InvariantCulture, "Kogan.com total ({0:N2}) differs from calculated total ({1:N2} {2}).", koganOrder.TotalPrice.Value, orderTotal * currencyRate, currencyCode));
            foreach (var note in notes)
                await AddOrderNoteAsync(order.Id, note);

            // ---------- order items & stock ----------
            foreach (var (line, product, combination, quantity, priceInclTax, priceExclTax, baseExclTax) in items)
            {
                // Lines without a matching attribute combination carry no attributes and an empty
                // description.
                var attributesXml = combination?.AttributesXml;
                var attributeDescription = string.IsNullOrEmpty(attributesXml) ? string.Empty
                    : await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, nopStore, "<br />", true, true, true, true, true);

                // The Unit fields hold single-unit prices, while PriceInclTax and PriceExclTax are
                // totals for the sold quantity.
                var orderItem = new OrderItem
                {
                    OrderItemGuid = Guid.NewGuid(),
                    OrderId = order.Id,
                    ProductId = product.Id,
                    UnitPriceInclTax = await NormalizePriceAsync(line.UnitPrice / currencyRate),
                    UnitPriceExclTax = await NormalizePriceAsync(baseExclTax),
                    PriceInclTax = await NormalizePriceAsync(priceInclTax),
                    PriceExclTax = await NormalizePriceAsync(priceExclTax),
                    OriginalProductCost = product.ProductCost,
                    AttributeDescription = attributeDescription,
                    AttributesXml = attributesXml,
                    Quantity = quantity,
                    DiscountAmountInclTax = decimal.Zero,
                    DiscountAmountExclTax = decimal.Zero,
                    DownloadCount = 0,
                    IsDownloadActivated = false,
                    LicenseDownloadId = 0,
                    ItemWeight = product.Weight,
                    RentalStartDateUtc = null,
                    RentalEndDateUtc = null
                };
                await _orderService.InsertOrderItemAsync(orderItem);

                // The dispatched count is capped at the ordered quantity, and the same value is
                // recorded as already sent.
                var quantityDispatched = Math.Min(dispatched.GetValueOrDefault(line.Id.Trim()), line.Quantity);
                await _koganOrderService.InsertItemAsync(new KoganOrderItem
                {
                    KoganOrderId = record.Id,
                    KoganOrderItemId = CommonHelper.EnsureMaximumLength(line.Id.Trim(), 50),
                    OrderItemId = orderItem.Id,
                    SellerSku = CommonHelper.EnsureMaximumLength(line.SellerSku?.Trim(), KoganDefaults.MaxSkuLength),
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    QuantityDispatched = quantityDispatched,
                    QuantityCancelled = cancelled.GetValueOrDefault(line.Id.Trim()),
                    QuantitySent = quantityDispatched
                });

                // Stock is reduced only by the sold quantity, so cancelled units never touch
                // inventory.
                await _productService.AdjustInventoryAsync(product, -quantity, attributesXml ?? string.Empty, "Kogan.com order " + koganOrder.OrderLabel);
            }

            // Fully cancelled Kogan.com lines kept for reference
            foreach (var line in allLines.Where(item => cancelled.GetValueOrDefault(item.Id.Trim()) >= item.Quantity))
            {
                // These rows have no OrderItemId and cause no stock change. They only record what
                // was ordered and cancelled.
                await _koganOrderService.InsertItemAsync(new KoganOrderItem
                {
                    KoganOrderId = record.Id,
                    KoganOrderItemId = CommonHelper.EnsureMaximumLength(line.Id.Trim(), 50),
                    SellerSku = CommonHelper.EnsureMaximumLength(line.SellerSku?.Trim(), KoganDefaults.MaxSkuLength),
                    Quantity = line.Quantity,
                    UnitPrice = line.UnitPrice,
                    QuantityCancelled = cancelled.GetValueOrDefault(line.Id.Trim())
                });
            }

            // ---------- notifications ----------
            try
            {
                // Event failures are logged and do not fail the import, because the order and its
                // items are already stored.
                await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
                // Always true here, since the order was built with PaymentStatus.Paid.
                if (order.PaymentStatus == PaymentStatus.Paid)
                    await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"{KoganDefaults.SystemName}: error while publishing events for order #{order.Id}: {exception.Message}", exception);
            }

            await _logService.LogAsync(account, KoganLogType.OrderImport, KoganLogLevel.Information,
                $"Kogan.com order {koganOrder.OrderLabel} ({koganOrderId}) imported as Nop order {order.CustomOrderNumber} ({items.Count} item(s), {currencyCode}).",
                null, order.Id, 0, koganOrderId);

            // Returns the record saved as Imported after the order insert.
            return record;
        }

        #endregion
    }
}
