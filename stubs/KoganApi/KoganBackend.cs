// Stand-in for the Kogan.com seller API: the state it keeps in memory (sellers, their products, tasks,
// categories per store code, buyers' orders) and the rules the calls apply to it.
using System.Globalization;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Issues = System.Collections.Generic.Dictionary<string, Newtonsoft.Json.Linq.JToken>;

namespace KoganApi;

//the data file given at start
public class KoganData
{
    [JsonProperty("stores")] public List<KoganStoreData> Stores { get; set; } = new();
    [JsonProperty("sellers")] public List<KoganSeller> Sellers { get; set; } = new();

    public static KoganData Load(string file) => JsonConvert.DeserializeObject<KoganData>(File.ReadAllText(file), KoganApiServer.Settings);
}

public class KoganStoreData
{
    [JsonProperty("store_code")] public string StoreCode { get; set; }
    [JsonProperty("currency")] public string Currency { get; set; }
    [JsonProperty("categories")] public List<CategoryDetail> Categories { get; set; } = new();
}

public class KoganSeller
{
    [JsonProperty("seller_id")] public string SellerId { get; set; }
    [JsonProperty("seller_token")] public string SellerToken { get; set; }
    [JsonProperty("orders")] public List<KoganOrderDto> Orders { get; set; } = new();

    internal Dictionary<string, (ProductCreate Data, bool Enabled, long Seq)> Products { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal Dictionary<string, DateTime> OrderChanges { get; } = new();
}

public class KoganBackend(KoganData data)
{
    public const string Pending = "PENDING", Complete = "COMPLETE", CompleteWithErrors = "COMPLETE_WITH_ERRORS", Failed = "FAILED";
    private const string PartiallyShipped = "PARTIALLY_SHIPPED", Shipped = "SHIPPED", Canceled = "CANCELED";

    //error codes as the plug-in's KoganDefaults writes them (OrderClosedErrors, PermanentFulfillmentErrors)
    private const string OrderCanceledError = "ORDER_CLOSED_ERROR_1", OrderShippedError = "ORDER_CLOSED_ERROR_2";
    private const string UnknownItemError = "PERMANENT_FULFILLMENT_ERROR_1", QuantityError = "PERMANENT_FULFILLMENT_ERROR_2";
    private const int MaxStock = 10000000;

    private readonly Dictionary<string, (KoganSeller Seller, KoganEnvelope<ProductEditResponse> Result)> _tasks = new();
    private long _seq;

    public KoganSeller FindSeller(string id, string token) => string.IsNullOrWhiteSpace(token) ? null
        : data.Sellers.FirstOrDefault(seller => seller.SellerId == id?.Trim() && seller.SellerToken == token.Trim());

    public KoganStoreData FindStore(string storeCode) => data.Stores.FirstOrDefault(store => Same(store.StoreCode, storeCode));

    private static bool Same(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    public string Create(KoganSeller seller, IEnumerable<ProductCreate> products) => RunTask(seller, products, (product, errors, warnings) =>
    {
        var sku = product.ProductSku?.Trim();
        if (!string.IsNullOrEmpty(sku) && seller.Products.ContainsKey(sku))
            Add(errors, "product_sku", "A product with this SKU already exists.");
        Check(product, errors, warnings, true);
        if (!errors.Any())
            seller.Products[sku] = (product, true, ++_seq);
        return sku;
    });

    public string Update(KoganSeller seller, IEnumerable<ProductCreate> products) =>
        RunTask(seller, products, (product, errors, warnings) => Update(seller, product, errors, warnings));

    public string StockPrice(KoganSeller seller, IEnumerable<ProductPriceStockUpdate> updates) => RunTask(seller, updates, (update, errors, warnings) =>
        Update(seller, new ProductCreate { ProductSku = update.ProductSku, Stock = update.Stock, OfferData = update.OfferData }, errors, warnings));

    public string SetEnabled(KoganSeller seller, ProductEnabledUpdate update) => RunTask(seller, [update], (item, errors, _) =>
    {
        if (Find(seller, item.ProductSku, errors) is { } sku)
            seller.Products[sku] = seller.Products[sku] with { Enabled = item.Enabled };
        return item.ProductSku?.Trim();
    });

    public KoganEnvelope<ProductEditResponse> GetTask(KoganSeller seller, string id)
    {
        lock (this)
            return _tasks.TryGetValue(id, out var task) && task.Seller == seller ? task.Result : null;
    }

    public ProductPageResponse ReadProducts(KoganSeller seller, string baseUrl, int size, bool detail, IList<string> skus, int offset)
    {
        lock (this)
        {
            var all = seller.Products.Values
                .Where(product => skus.Count == 0 || skus.Any(sku => Same(sku, product.Data.ProductSku)))
                .OrderBy(product => product.Seq)
                .ToList();
            var query = $"size={size}{(detail ? "&detail=true" : null)}{string.Concat(skus.Select(sku => "&sku=" + Uri.EscapeDataString(sku)))}";
            return new ProductPageResponse
            {
                Results = all.Skip(offset).Take(size).Select(product =>
                {
                    //the stored fields share their wire names with the read shape
                    var read = JObject.FromObject(product.Data, KoganApiServer.Serializer).ToObject<ProductReadDetail>();
                    read.Enabled = product.Enabled;
                    read.OfferData = detail ? read.OfferData : null;
                    read.StoreUrls = !detail ? null : data.Stores.Where(store => read.OfferData.ContainsKey(store.Currency)).Select(store => new StoreUrlField
                    {
                        StoreCode = store.StoreCode,
                        Url = $"{baseUrl}/shop/{Uri.EscapeDataString(store.StoreCode)}/{Uri.EscapeDataString(read.ProductSku.ToLowerInvariant())}"
                    }).ToList();
                    return read;
                }).ToList(),
                Next = offset + size < all.Count ? $"{baseUrl}/products?{query}&cursor={offset + size}" : null
            };
        }
    }

    //applies each item at once and keeps the outcome as a finished task: per-SKU errors and warnings
    private string RunTask<T>(KoganSeller seller, IEnumerable<T> items, Func<T, Issues, Issues, string> apply)
    {
        lock (this)
        {
            var result = new ProductEditResponse { Errors = new(), Warnings = new() };
            foreach (var item in items.Where(item => item is not null))
            {
                var (errors, warnings) = (new Issues(), new Issues());
                var sku = apply(item, errors, warnings);
                if (errors.Any())
                    result.Errors.Add(new ProductError { ProductSku = sku, Errors = errors });
                if (warnings.Any())
                    result.Warnings.Add(new ProductError { ProductSku = sku, Warnings = warnings });
            }

            var id = Guid.NewGuid().ToString("N");
            _tasks[id] = (seller, new() { Status = result.Errors.Any() ? CompleteWithErrors : Complete, Body = result });
            return id;
        }
    }

    private string Update(KoganSeller seller, ProductCreate update, Issues errors, Issues warnings)
    {
        if (Find(seller, update.ProductSku, errors) is not { } sku)
            return update.ProductSku?.Trim();

        //fields sent replace the stored ones (offers field by field); an offer sent as null removes that currency's offer
        var stored = seller.Products[sku];
        var json = JObject.FromObject(stored.Data, KoganApiServer.Serializer);
        json.Merge(JObject.FromObject(update, KoganApiServer.Serializer),
            new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace, MergeNullValueHandling = MergeNullValueHandling.Merge });
        var merged = json.ToObject<ProductCreate>(KoganApiServer.Serializer);
        merged.ProductSku = sku;

        Check(merged, errors, warnings, false);
        if (!errors.Any())
            seller.Products[sku] = stored with { Data = merged };
        return sku;
    }

    private static string Find(KoganSeller seller, string sku, Issues errors)
    {
        if (!string.IsNullOrWhiteSpace(sku) && seller.Products.ContainsKey(sku.Trim()))
            return seller.Products.Keys.First(key => Same(key, sku));
        Add(errors, "product_sku", string.IsNullOrWhiteSpace(sku) ? "This field is required." : $"No product with SKU '{sku.Trim()}' exists.");
        return null;
    }

    private void Check(ProductCreate product, Issues errors, Issues warnings, bool create)
    {
        product.ProductSku = product.ProductSku?.Trim();
        foreach (var (field, value) in new[] { ("product_sku", product.ProductSku), ("product_title", product.ProductTitle),
                     ("product_description", product.ProductDescription), ("category", product.Category) })
            if (string.IsNullOrWhiteSpace(value))
                Add(errors, field, "This field is required.");

        if (!string.IsNullOrWhiteSpace(product.Category))
        {
            var category = FindCategory(product.Category);
            if (category is null)
                Add(errors, "category", $"Category '{product.Category}' is not known.");
            else
                product.Category = "K" + category.Id;
        }

        product.Images = product.Images?.Where(image => !string.IsNullOrWhiteSpace(image)).ToList();
        if (create && product.Images is not { Count: > 0 })
            Add(errors, "images", "At least one image is required.");

        if (create && product.Stock is null || product.Stock is < 0 or > MaxStock)
            Add(errors, "stock", $"A stock between 0 and {MaxStock} is required.");

        //offers are kept under the currency code of the store that trades in it
        var offers = new Dictionary<string, OfferDataField>();
        foreach (var (currency, offer) in (product.OfferData ?? new()).Where(item => item.Value is not null))
        {
            var store = data.Stores.FirstOrDefault(item => Same(item.Currency, currency));
            if (store is null)
                Add(warnings, "offer_data", $"No store trades in '{currency}', the offer was ignored.");
            else if (!decimal.TryParse(offer.Price, NumberStyles.Number, CultureInfo.InvariantCulture, out var price) || price <= 0)
                Add(errors, "offer_data", $"{currency}: price must be a number greater than zero.");
            else
                offers[store.Currency] = offer;
        }

        if (create && offers.Count == 0)
            Add(errors, "offer_data", "An offer for at least one store currency is required.");
        product.OfferData = offers;
    }

    private static void Add(Issues issues, string field, string message)
    {
        if (!issues.TryGetValue(field, out var list))
            issues[field] = list = new JArray();
        ((JArray)list).Add(message);
    }

    //the category is given as its id ("K123" as the plug-in normalizes it, or "123") or its slug
    private CategoryDetail FindCategory(string value) => data.Stores.SelectMany(store => store.Categories).FirstOrDefault(category =>
        Same(category.Slug, value) || category.Id is { } id && (Same("K" + id, value) || Same(id.ToString(CultureInfo.InvariantCulture), value)));

    public List<KoganOrderDto> ReadOrders(KoganSeller seller, string status, DateTime? start, DateTime? end, int? limit)
    {
        lock (this)
            return seller.Orders
                .Where(order => string.IsNullOrEmpty(status) || Same(order.OrderStatus, status))
                .Where(order => (seller.OrderChanges.TryGetValue(order.Id, out var changed) ? changed : ParseDate(order.OrderDateUtc)) is var date
                    && !(date < start) && !(date > end))
                .OrderBy(order => ParseDate(order.OrderDateUtc))
                .Take(limit ?? int.MaxValue)
                .ToList();
    }

    public KoganOrderDto FindOrder(KoganSeller seller, string id)
    {
        lock (this)
            return seller.Orders.FirstOrDefault(order => Same(order.Id, id));
    }

    public KoganEnvelope<List<OrderItemFulfillmentResult>> Fulfill(KoganSeller seller, OrderFulfillment fulfillment)
    {
        lock (this)
        {
            if (FindOrder(seller, fulfillment?.Id) is not { } order)
                return new() { Status = Failed, Error = $"Order '{fulfillment?.Id}' was not found." };

            var results = new List<OrderItemFulfillmentResult>();
            foreach (var tracking in fulfillment.Items ?? new())
            {
                var item = FindItem(order, tracking.OrderItemId, tracking.SellerSku);
                var (code, message) = order.OrderStatus == Canceled ? (OrderCanceledError, "The order is canceled.")
                    : order.OrderStatus == Shipped ? (OrderShippedError, "The order is already shipped.")
                    : item is null ? (UnknownItemError, $"Order item '{tracking.OrderItemId ?? tracking.SellerSku}' is not part of the order.")
                    : tracking.Quantity <= 0 || tracking.Quantity > Open(order, item) ? (QuantityError, $"Quantity {tracking.Quantity} is not between 1 and the {Open(order, item)} units left.")
                    : (null, null);

                if (code is null)
                    (order.DispatchedItems ??= new()).Add(new DispatchedLine { Id = item.Id, SellerSku = item.SellerSku, Quantity = tracking.Quantity,
                        DispatchDateUtc = tracking.ShippedDateUtc, Carrier = tracking.ShippingCarrier, TrackingNumber = tracking.TrackingNumber });

                results.Add(new OrderItemFulfillmentResult
                {
                    Id = item?.Id ?? tracking.OrderItemId,
                    Result = code is null ? "SUCCESS" : Failed,
                    Errors = code is null ? null : [new KoganError { ErrorCode = code, Message = message }]
                });
            }

            UpdateStatus(seller, order);
            return new() { Status = results.Any(result => result.Errors is not null) ? CompleteWithErrors : Complete, Body = results };
        }
    }

    public KoganEnvelope<JToken> Cancel(KoganSeller seller, KoganOrderDto order, OrderCancellationRequest request)
    {
        lock (this)
        {
            if (order.OrderStatus is Canceled or Shipped)
                return new() { Status = Failed, Error = $"The order is {order.OrderStatus} and can no longer be cancelled." };

            //all lines are checked first: a request with a wrong line changes nothing
            var lines = (request?.Items ?? new()).Select(line => (Line: line, Item: FindItem(order, line.Id, line.SellerSku))).ToList();
            var problems = lines.Select(line => line.Item is null ? "is not part of the order"
                    : string.IsNullOrWhiteSpace(line.Line.Reason) ? "has no cancellation reason"
                    : line.Line.Quantity <= 0 || lines.Where(other => other.Item == line.Item).Sum(other => other.Line.Quantity) > Open(order, line.Item)
                        ? $"quantity is not between 1 and the {Open(order, line.Item)} units left" : null)
                .Select((problem, index) => problem is null ? null : $"Item '{lines[index].Line.Id ?? lines[index].Line.SellerSku}' {problem}.")
                .Append(lines.Any() ? null : "No items to cancel were given.")
                .Where(problem => problem is not null)
                .ToList();
            if (problems.Any())
                return new() { Status = Failed, Error = string.Join(" ", problems) };

            foreach (var (line, item) in lines)
                (order.CancelledItems ??= new()).Add(new OrderItemCancellation { Id = item.Id, SellerSku = item.SellerSku, Quantity = line.Quantity, Reason = line.Reason });

            UpdateStatus(seller, order);
            return new() { Status = Complete, Body = JToken.FromObject(order, KoganApiServer.Serializer) };
        }
    }

    private static KoganOrderItemDto FindItem(KoganOrderDto order, string id, string sku) =>
        (order.Items ?? new()).FirstOrDefault(item => string.IsNullOrEmpty(id) ? Same(item.SellerSku, sku) : Same(item.Id, id));

    private static int Dispatched(KoganOrderDto order, KoganOrderItemDto item) =>
        (order.DispatchedItems ?? new()).Where(line => line.Id == item.Id).Sum(line => line.Quantity);

    private static int Open(KoganOrderDto order, KoganOrderItemDto item) =>
        item.Quantity - Dispatched(order, item) - (order.CancelledItems ?? new()).Where(line => line.Id == item.Id).Sum(line => line.Quantity);

    //nothing left: shipped when anything was dispatched, else canceled; some dispatched: partially shipped
    private static void UpdateStatus(KoganSeller seller, KoganOrderDto order)
    {
        var items = order.Items ?? new();
        var dispatched = items.Any(item => Dispatched(order, item) > 0);
        var status = items.All(item => Open(order, item) <= 0) ? dispatched ? Shipped : Canceled
            : dispatched ? PartiallyShipped : order.OrderStatus;
        if (status == order.OrderStatus)
            return;

        order.OrderStatus = status;
        seller.OrderChanges[order.Id] = DateTime.UtcNow;
    }

    public static DateTime? ParseDate(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var date) ? date.UtcDateTime : null;
}
