// Stand-in for the Kogan.com seller API: the HTTP host, its routes and the seller credential check.
// Start it in-process with KoganApiServer.StartAsync(dataFile or KoganData, url), or alone through Program.cs.
using System.Globalization;
using System.Text;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using Newtonsoft.Json;

namespace KoganApi;

public sealed class KoganApiServer : IAsyncDisposable
{
    private const int CategoryPageSize = 50;

    public static readonly JsonSerializerSettings Settings = new() { NullValueHandling = NullValueHandling.Ignore, DateParseHandling = DateParseHandling.None };
    internal static readonly JsonSerializer Serializer = JsonSerializer.Create(Settings);

    private readonly WebApplication _app;

    private KoganApiServer(WebApplication app, KoganBackend backend) => (_app, Backend, BaseUrl) = (app, backend, app.Urls.First().TrimEnd('/'));

    //the bound base URL (e.g. http://127.0.0.1:51234) and the in-memory state the calls change
    public string BaseUrl { get; }
    public KoganBackend Backend { get; }

    public static Task<KoganApiServer> StartAsync(string dataFile, string url = "http://127.0.0.1:0") => StartAsync(KoganData.Load(dataFile), url);

    public static async Task<KoganApiServer> StartAsync(KoganData data, string url = "http://127.0.0.1:0")
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var backend = new KoganBackend(data);
        Map(app, backend);
        await app.StartAsync();
        return new KoganApiServer(app, backend);
    }

    public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

    public ValueTask DisposeAsync() => _app.DisposeAsync();

    private static void Map(WebApplication app, KoganBackend backend)
    {
        //every call carries the seller credentials; a body or query that can't be read is a bad request
        app.Use(async (context, next) =>
        {
            var seller = backend.FindSeller(context.Request.Headers["X-Kogan-SellerId"], context.Request.Headers["X-Kogan-SellerToken"]);
            if (seller is null)
            {
                await Json(new AuthenticationError { Detail = "Invalid seller id or seller token." }, 401).ExecuteAsync(context);
                return;
            }

            context.Items[nameof(KoganSeller)] = seller;
            try
            {
                await next();
            }
            catch (Exception exception) when (exception is JsonException or FormatException or InvalidDataException)
            {
                await Error(exception.Message).ExecuteAsync(context);
            }
        });

        app.MapGet("/products", (HttpContext context) =>
        {
            var query = context.Request.Query;
            var skus = query["sku"].Where(sku => !string.IsNullOrWhiteSpace(sku)).Select(sku => sku.Trim()).ToList();
            var page = backend.ReadProducts(Seller(context), Base(context), Math.Clamp(Int(query["size"]) ?? 200, 1, 200),
                query["detail"] == "true", skus, Math.Max(0, Int(query["cursor"]) ?? 0));
            return Json(new KoganEnvelope<ProductPageResponse> { Status = KoganBackend.Complete, Body = page });
        });
        app.MapPost("/products", async Task<IResult> (HttpContext context) =>
            Pending(context, backend.Create(Seller(context), await ReadListAsync<ProductCreate>(context))));
        app.MapPatch("/products", async Task<IResult> (HttpContext context) =>
            Pending(context, backend.Update(Seller(context), await ReadListAsync<ProductCreate>(context))));
        app.MapPost("/stock-price", async Task<IResult> (HttpContext context) =>
            Pending(context, backend.StockPrice(Seller(context), await ReadListAsync<ProductPriceStockUpdate>(context))));
        app.MapPost("/products/status", async Task<IResult> (HttpContext context) =>
            Pending(context, backend.SetEnabled(Seller(context), await ReadAsync<ProductEnabledUpdate>(context) ?? throw new InvalidDataException("A product status is expected."))));
        app.MapGet("/tasks/{id}", (HttpContext context, string id) =>
            backend.GetTask(Seller(context), id) is { } task ? Json(task) : Error($"Task '{id}' was not found.", 404));

        app.MapGet("/categories", (HttpContext context) =>
        {
            var query = context.Request.Query;
            if (backend.FindStore(query["store_code"]) is not { } store)
                return Error($"Unknown store_code '{query["store_code"]}'.");

            var all = query["display_all"] == "true";
            var page = Math.Max(1, Int(query["page"]) ?? 1);
            return Json(new KoganEnvelope<CategoryPageResponse>
            {
                Status = KoganBackend.Complete,
                Body = new CategoryPageResponse
                {
                    Results = all ? store.Categories : store.Categories.Skip((page - 1) * CategoryPageSize).Take(CategoryPageSize).ToList(),
                    Next = !all && page * CategoryPageSize < store.Categories.Count
                        ? $"{Base(context)}/categories?store_code={Uri.EscapeDataString(store.StoreCode)}&page={page + 1}" : null
                }
            });
        });

        app.MapGet("/orders-v2", (HttpContext context) =>
        {
            var query = context.Request.Query;
            var orders = backend.ReadOrders(Seller(context), query["status"], Date(query["start"]), Date(query["end"]), Int(query["limit"]));
            return Json(new KoganEnvelope<List<KoganOrderDto>> { Status = KoganBackend.Complete, Body = orders });
        });
        app.MapGet("/orders-v2/{id}", (HttpContext context, string id) => backend.FindOrder(Seller(context), id) is { } order
            ? Json(new KoganEnvelope<KoganOrderDto> { Status = KoganBackend.Complete, Body = order })
            : Error($"Order '{id}' was not found.", 404));
        app.MapPost("/fulfill-v2", async Task<IResult> (HttpContext context) =>
            Json((await ReadListAsync<OrderFulfillment>(context)).Select(item => backend.Fulfill(Seller(context), item)).ToList()));
        app.MapPost("/orders-v2/{id}/cancel", async Task<IResult> (HttpContext context, string id) =>
        {
            var request = await ReadAsync<OrderCancellationRequest>(context);
            return backend.FindOrder(Seller(context), id) is { } order
                ? Json(backend.Cancel(Seller(context), order, request))
                : Error($"Order '{id}' was not found.", 404);
        });
    }

    private static KoganSeller Seller(HttpContext context) => (KoganSeller)context.Items[nameof(KoganSeller)];

    private static string Base(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}";

    private static IResult Pending(HttpContext context, string taskId) =>
        Json(new KoganEnvelope<ProductEditResponse> { Status = KoganBackend.Pending, PendingUrl = $"{Base(context)}/tasks/{taskId}" });

    private static IResult Json(object body, int status = 200) =>
        Results.Content(JsonConvert.SerializeObject(body, Settings), "application/json", Encoding.UTF8, status);

    private static IResult Error(string message, int status = 400) => Json(new { error = message }, status);

    private static async Task<T> ReadAsync<T>(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        return JsonConvert.DeserializeObject<T>(await reader.ReadToEndAsync(), Settings);
    }

    private static async Task<List<T>> ReadListAsync<T>(HttpContext context) =>
        await ReadAsync<List<T>>(context) is { Count: > 0 } list ? list : throw new InvalidDataException("A non-empty JSON list is expected.");

    private static int? Int(string value) => string.IsNullOrEmpty(value) ? null : int.Parse(value, CultureInfo.InvariantCulture);

    private static DateTime? Date(string value) =>
        string.IsNullOrEmpty(value) ? null : KoganBackend.ParseDate(value) ?? throw new FormatException($"'{value}' is not a date.");
}
