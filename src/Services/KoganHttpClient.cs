/*
 * Sends requests to the Kogan seller API through a shared HttpClient and returns each outcome as a
 * KoganResponse that records the method, url, request body, status, raw body, duration and error
 * text. HTTP errors, timeouts and network errors are reported in that response instead of being
 * thrown, but cancellation by the caller still propagates. SendAsync builds the url from the
 * account's environment host, the path and an encoded query, adds the seller headers and retries
 * transient failures. SendEnvelopeAsync adds checks on the envelope status, and the endpoint
 * methods only build paths, queries and bodies before calling it. WaitForTaskAsync polls
 * GetTaskAsync, and the debug-logging flag is read once from settings and then cached on the
 * instance.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Marketplace.Kogan.Api;
using MelveVo.Plugin.Marketplace.Kogan.Domain;
using MelveVo.Plugin.Marketplace.Kogan.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Kogan.Services;

/// <summary>
/// Represents the plugin's HTTP client to recieve data from Kogan.
/// </summary>
public class KoganHttpClient
{
    #region Fields

    /// <summary>
    /// Used for both writing and reading: null members are left out of request bodies, date text
    /// stays as strings instead of being turned into DateTime, and JSON numbers become decimal so
    /// that prices are not rounded through double.
    /// </summary>
    public static readonly JsonSerializerSettings SerializerSettings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.None,
        Culture = CultureInfo.InvariantCulture,
        DateParseHandling = DateParseHandling.None,
        FloatParseHandling = FloatParseHandling.Decimal
    };

    protected readonly FNSLogger _zendatraLogger;
    protected readonly HttpClient _httpClient;
    protected readonly ISettingService _settingService;

    /// <summary>
    /// Stays null until the first IsDebugEnabledAsync call and then keeps that value for the life
    /// of the instance, so a later change to the setting is not seen by this instance.
    /// </summary>
    private bool? _isDebugEnabled;

    #endregion

    #region Ctor

    /// <summary>
    /// Changes the injected HttpClient itself. The infinite timeout is needed because SendAsync
    /// sets its own timeout for each attempt with a linked CancellationTokenSource; otherwise the
    /// client's default timeout would also cut requests short.
    /// </summary>
    public KoganHttpClient(FNSLogger zendatraLogger,
        HttpClient httpClient,
        ISettingService settingService)
    {
        //default configuration
        httpClient.Timeout = Timeout.InfiniteTimeSpan;
        // TryParseAdd returns false instead of throwing when the configured user agent cannot be
        // parsed, so a bad value just leaves the header out.
        httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(KoganDefaults.UserAgent);
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(KoganDefaults.HeaderApplicationJson));

        _zendatraLogger = zendatraLogger;
        _httpClient = httpClient;
        _settingService = settingService;
    }

    #endregion

    #region Private methods

    /// <summary>
    /// The first call loads KoganMarketplaceSettings and stores showDebugInfo; every later call
    /// returns the stored value without reading settings again.
    /// </summary>
    protected async Task<bool> IsDebugEnabledAsync()
    {
        // Cache this call value to reduce db calls for each request
        _isDebugEnabled ??= (await _settingService.LoadSettingAsync<KoganMarketplaceSettings>()).showDebugInfo;

        return _isDebugEnabled.Value;
    }

    /// <summary>
    /// Resolves the delay before retrying a rate-limited request, preferring the server's Retry-After.
    /// </summary>
    protected static TimeSpan GetRetryDelay(HttpResponseMessage? response, int attempt)
    {
        // A relative Retry-After value takes precedence over an absolute date. A date already in
        // the past gives a negative delay, which SendAsync treats as "retry at once".
        var retryAfter = response?.Headers.RetryAfter;

        if (retryAfter?.Delta is { } delta)
            return delta;

        if (retryAfter?.Date is { } date)
            return date - DateTimeOffset.UtcNow;

        // Exponential fallback when the server sends no Retry-After: attempt 1 waits 2 s, attempt
        // 2 waits 4 s, attempt 3 waits 8 s.
        return TimeSpan.FromSeconds(2 * Math.Pow(2, attempt - 1));
    }

    /// <summary>
    /// Builds a percent-encoded query string out of the specified parameters.
    /// </summary>
    protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>>? query)
    {
        // Drops pairs with a null or empty value and escapes only the values. Duplicate keys are
        // kept, which repeated sku filters rely on: size=200 and sku "A B" give
        // "?size=200&sku=A%20B". A null or fully filtered input gives an empty string.
        var parameters = query?
            .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
            .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}")
            .ToList();

        return parameters is { Count: > 0 } ? "?" + string.Join('&', parameters) : string.Empty;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Partially masks an API token or secret for the log.
    /// </summary>
    public static string MaskToken(string? token)
    {
        // Null or empty gives an empty string. After trimming, a token longer than 12 characters
        // shows only its last four, so "abcdefghijklmnop" becomes "...mnop", and shorter tokens
        // show nothing but "...".
        if (string.IsNullOrEmpty(token))
            return string.Empty;

        token = token.Trim();

        return token.Length > 12
            ? $"...{token[^4..]}"
            : "...";
    }

    /// <summary>
    /// Gets the API base url for the account's environment.
    /// </summary>
    public static string GetBaseUrl(KoganAccount account)
    {
        return KoganDefaults.GetApiHost(account.UseTestEnvironment);
    }

    /// <summary>
    /// Gets the task id from a pending response url, if one was returned.
    /// </summary>
    public static string? GetTaskIdFromUrl(string? pendingUrl)
    {
        if (string.IsNullOrWhiteSpace(pendingUrl))
            return null;

        return pendingUrl.Trim().Split('?')[0]
            .Split('/', StringSplitOptions.RemoveEmptyEntries)
            .LastOrDefault();
    }

    /// <summary>
    /// Gets a single query string parameter from a url, if present.
    /// </summary>
    public static string? GetQueryValue(string? url, string name)
    {
        if (string.IsNullOrWhiteSpace(url) || !url.Contains('?'))
            return null;

        // Everything after the first '?' is treated as the query, and a fragment is not removed.
        var query = url[(url.IndexOf('?') + 1)..];

        foreach (var part in query.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits at the first '=' only, so values may contain '='. Parts with no '=' are
            // skipped.
            var pair = part.Split('=', 2);

            // Names are compared case-insensitively after unescaping, and the first match wins.
            // '+' in the value is read as a space before unescaping, so "?Cursor=a%2Bb" looked up
            // as "cursor" gives "a+b".
            if (pair.Length == 2 && string.Equals(Uri.UnescapeDataString(pair[0]), name, StringComparison.InvariantCultureIgnoreCase))
                return Uri.UnescapeDataString(pair[1].Replace('+', ' '));
        }

        // Also reached when the url has a query but no matching name.
        return null;
    }

    /// <summary>
    /// Formats a utc date the way the Kogan orders api expects.
    /// </summary>
    public static string FormatDate(DateTime value)
    {
        // ToUniversalTime treats a DateTime of Unspecified kind as local time and converts it, so
        // callers should pass Utc or Local values.
        return value.ToUniversalTime().ToString(KoganDefaults.DateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Builds a friendly error text out of a kogan error response.
    /// </summary>
    public static string ParseError(int statusCode, string? body)
    {
        // A status code of zero or less means no HTTP response was received, so no code is shown.
        var message = statusCode > 0 ? $"Kogan API returned HTTP {statusCode}" : "Kogan API request failed.";

        if (string.IsNullOrWhiteSpace(body))
            return message;

        try
        {
            // Only a JSON object is searched, for "error" and then "message". Arrays, non-JSON
            // text and any conversion exception, such as an "error" field that is itself an
            // object, fall through to the raw body.
            if (JToken.Parse(body) is JObject json)
            {
                var detail = json.Value<string>("error") ?? json.Value<string>("message");

                if (!string.IsNullOrWhiteSpace(detail))
                    return message + " " + detail.Trim();
            }
        }
        catch
        {
            //non json body
        }

        // A raw body is cut to 500 characters: HTTP 400 with {"error":"bad sku"} gives "Kogan API
        // returned HTTP 400 bad sku", while an HTML error page is appended as text.
        return message + " " + (body.Length > 500 ? body[..500] : body);
    }

    /// <summary>
    /// Sends a request to the Kogan api, retrying transient failures.
    /// </summary>
    public virtual async Task<KoganResponse<TResult>> SendAsync<TResult>(KoganAccount account,
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        object? body = null,
        TimeSpan? timeout = null,
        CancellationToken cancellationToken = default)
    {
        // The url and the serialized body are built once and reused by every attempt, and are also
        // logged.
        var url = $"{GetBaseUrl(account)}{path}{BuildQuery(query)}";
        var json = body is null ? null : JsonConvert.SerializeObject(body, SerializerSettings);

        // Missing credentials end the call before any network traffic. The result carries only
        // this error, with no status code.
        if (string.IsNullOrWhiteSpace(account.SellerId) || string.IsNullOrWhiteSpace(account.SellerToken))
        {
            return new KoganResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json,
                Error = "Kogan seller id and seller token are required."
            };
        }

        // Only GET is retried after timeouts, network errors and 502/503/504, since a repeated
        // POST or PATCH might apply twice. A 429 is retried for every method because the server
        // refused the request.
        var isIdempotent = method == HttpMethod.Get;

        // The loop has no exit condition of its own and ends only through the return below or an
        // exception.
        for (var attempt = 1; ; attempt++)
        {
            // A fresh result for each attempt keeps status, body and error from a failed attempt
            // out of the next one.
            var result = new KoganResponse<TResult>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json,
            };

            // A new HttpRequestMessage is made each time because HttpClient does not allow the
            // same request message to be sent twice.
            using var request = new HttpRequestMessage(method, url);

            request.Headers.TryAddWithoutValidation(KoganDefaults.SellerIdHeader, account.SellerId.Trim());
            request.Headers.TryAddWithoutValidation(KoganDefaults.SellerTokenHeader, account.SellerToken.Trim());

            if (json is not null)
                request.Content = new StringContent(json, Encoding.UTF8, KoganDefaults.ContentTypeJson);

            // The linked source fires on caller cancellation or on this attempt's timeout, and
            // covers both sending and reading the body.
            using var requestTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            var timeoutValue = timeout ?? TimeSpan.FromSeconds(KoganDefaults.RequestTimeoutSeconds);

            requestTimeout.CancelAfter(timeoutValue);

            HttpResponseMessage? response = null;
            var canRetry = false;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                response = await _httpClient.SendAsync(request, requestTimeout.Token);

                var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);

                // Stopped before deserializing, so DurationMs counts network time only.
                stopwatch.Stop();

                result.StatusCode = (int) response.StatusCode;
                result.Body = responseBody;
                result.IsSuccess = response.IsSuccessStatusCode;

                if (result.IsSuccess)
                {
                    // An empty success body leaves Data at its default, and SendEnvelopeAsync then
                    // reports it as empty.
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                        }
                        catch (Exception ex)
                        {
                            // A body that cannot be read as TResult turns a 2xx into a failure,
                            // and up to 500 characters of it are kept in the error.
                            result.IsSuccess = false;
                            result.Error = "Unable to read Kogan response: " + ex.Message + " Body: " + (responseBody.Length > 500 ? responseBody[..500] : responseBody);
                        }
                    }
                }
                else
                {
                    result.Error = ParseError(result.StatusCode, responseBody);

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                        result.Error += " Check that the seller id / seller token match this plugin host and environment.";

                    // 429 is retryable for any method, and the gateway and availability errors
                    // only for GET. Every other error status is returned on the first attempt.
                    canRetry = response.StatusCode == HttpStatusCode.TooManyRequests
                        || (isIdempotent && response.StatusCode is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout);
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                stopwatch.Stop();
                result.Error = $"Request timed out after {timeoutValue.TotalSeconds} seconds.";
                canRetry = isIdempotent;
            }
            catch (HttpRequestException exc)
            {
                stopwatch.Stop();
                result.Error = "Network error: " + exc.Message;
                canRetry = isIdempotent;
            }

            // Set on every path that reaches here, including timeouts and network errors.
            result.DurationMs = (int) stopwatch.ElapsedMilliseconds;

            // Each attempt is logged separately while debug info is on. The token is masked, and
            // request and response text are each cut to 20000 characters.
            if (await IsDebugEnabledAsync())
            {
                await _zendatraLogger.LogMessageAsync($"Kogan attempt {attempt}: {method.Method} {url} -> {result.StatusCode} ({result.DurationMs} ms) Seller: {account.SellerId?.Trim()}, Token: {MaskToken(account.SellerToken)}{Environment.NewLine}Request: {KoganLogService.Truncate(json, 20000)}{Environment.NewLine}Response: {KoganLogService.Truncate(result.Body, 20000)}" + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error));
            }

            // 429 waits use Retry-After or the exponential fallback. Other retries wait a linear
            // attempt number of seconds, so 1 s after attempt 1 and 2 s after attempt 2.
            var delay = canRetry
                ? response?.StatusCode == HttpStatusCode.TooManyRequests ? GetRetryDelay(response, attempt) : TimeSpan.FromSeconds(attempt)
                : TimeSpan.Zero;

            // Disposed before any wait so the connection is not held during the delay.
            response?.Dispose();

            // A Retry-After longer than MaxRetryDelay returns the 429 result at once instead of
            // waiting. Attempts are capped by MaxAttemptsPerRequest.
            if (!canRetry || attempt >= KoganDefaults.MaxAttemptsPerRequest || delay > KoganDefaults.MaxRetryDelay)
                return result;

            // A zero or negative delay, such as a Retry-After date already past, retries at once.
            // The wait uses the caller's token, so cancelling here throws.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Sends a request and checks the envelope level status.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<TBody>>> SendEnvelopeAsync<TBody>(KoganAccount account,
        HttpMethod method,
        string path,
        IEnumerable<KeyValuePair<string, string>>? query = null,
        object? body = null,
        TimeSpan? timeout = null)
    {
        // Passes no cancellation token, so these calls can be stopped only by the timeout for each
        // attempt.
        var response = await SendAsync<KoganEnvelope<TBody>>(account, method, path, query, body, timeout);

        // Success with no Data, from an empty body or a literal JSON null, is turned into a
        // failure so that callers can dereference Data after checking IsSuccess.
        if (response.IsSuccess && response.Data is null)
        {
            response.IsSuccess = false;
            response.Error = "Kogan returned an empty response body.";
        }
        else if (response.IsSuccess && string.Equals(response.Data!.Status, KoganDefaults.StatusFailed, StringComparison.InvariantCultureIgnoreCase))
        {
            response.IsSuccess = false;
            response.Error = "Kogan returned a failed status: " + (response.Data.Error ?? "(no error detail)");
        }

        return response;
    }

    /// <summary>
    /// Gets a page of products.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<ProductPageResponse>>> GetProductsAsync(KoganAccount account,
        IList<string>? skus = null,
        string? cursor = null,
        int size = 200,
        bool includeListingDetails = true)
    {
        // The page size is clamped to between 1 and ProductsPageSize, so 0 becomes 1 and 1000
        // becomes the page limit.
        var query = new List<KeyValuePair<string, string>>
        {
            new("size", Math.Clamp(size, 1, KoganDefaults.ProductsPageSize).ToString(CultureInfo.InvariantCulture))
        };

        if (includeListingDetails)
            query.Add(new KeyValuePair<string, string>("detail", "true"));

        // Each sku becomes its own repeated "sku" pair, and BuildQuery drops empty skus.
        foreach (var sku in skus ?? new List<string>())
            query.Add(new KeyValuePair<string, string>("sku", sku));

        if (!string.IsNullOrEmpty(cursor))
            query.Add(new KeyValuePair<string, string>("cursor", cursor));

        return await SendEnvelopeAsync<ProductPageResponse>(account, HttpMethod.Get, KoganDefaults.ProductsPath, query);
    }

    /// <summary>
    /// Creates products.
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> CreateProductsAsync(KoganAccount account, IList<ProductCreate> products)
    {
        return SendEnvelopeAsync<ProductEditResponse>(account, HttpMethod.Post, KoganDefaults.ProductsPath, body: products);
    }

    /// <summary>
    /// Updates products. Pass force to add the force flag to the request.
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> UpdateProductsAsync(KoganAccount account, IList<ProductUpdate> products, bool force = false)
    {
        // Without force the query is null, so no query string is added.
        var query = force ? new Dictionary<string, string> { ["force"] = "true" } : null;

        return SendEnvelopeAsync<ProductEditResponse>(account, HttpMethod.Patch, KoganDefaults.ProductsPath, query, products);
    }

    /// <summary>
    /// Updates stock, price and tier pricing for products.
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> UpdateStockPriceAsync(KoganAccount account, IList<ProductPriceStockUpdate> updates)
    {
        return SendEnvelopeAsync<ProductEditResponse>(account, HttpMethod.Post, KoganDefaults.StockPricePath, body: updates);
    }

    /// <summary>
    /// Enables or disables a single product listing.
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> SetProductEnabledAsync(KoganAccount account, ProductEnabledUpdate update)
    {
        return SendEnvelopeAsync<ProductEditResponse>(account, HttpMethod.Post, KoganDefaults.ProductStatusPath, body: update);
    }

    /// <summary>
    /// Gets the status of an asynchronous task (a single attempt, no wait).
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> GetTaskAsync(KoganAccount account, string taskId)
    {
        // Uses ProductEditResponse as the task result type, which suits the product edit calls.
        return GetTaskAsync<ProductEditResponse>(account, taskId);
    }

    /// <summary>
    /// Gets the status of an asynchronous task (a single attempt, no wait).
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<TBody>>> GetTaskAsync<TBody>(KoganAccount account, string taskId)
    {
        // The task id is escaped into the path, and a null id becomes an empty segment.
        return SendEnvelopeAsync<TBody>(account, HttpMethod.Get, string.Format(CultureInfo.InvariantCulture, KoganDefaults.TaskPath, Uri.EscapeDataString(taskId ?? string.Empty)));
    }

    /// <summary>
    /// Polls a task until it leaves the pending state or the wait limit is reached.
    /// </summary>
    public virtual Task<KoganResponse<KoganEnvelope<ProductEditResponse>>> WaitForTaskAsync(KoganAccount account, string taskId, TimeSpan? maxWait = null)
    {
        return WaitForTaskAsync<ProductEditResponse>(account, taskId, maxWait);
    }

    /// <summary>
    /// Polls a task until it leaves the pending state or the wait limit is reached.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<TBody>>> WaitForTaskAsync<TBody>(KoganAccount account, string taskId, TimeSpan? maxWait = null)
    {
        var stopwatch = Stopwatch.StartNew();
        var limit = maxWait ?? KoganDefaults.TaskWaitTimeout;

        while (true)
        {
            // Each poll is a single GET, with SendAsync's own retries for transient failures.
            var response = await GetTaskAsync<TBody>(account, taskId);

            // Stops on a failed poll, on any status other than pending, or when one more sleep
            // would pass the limit: with a 60 s limit and a 5 s interval, a poll at 56 s returns
            // instead of sleeping to 61 s. A timed-out result can therefore still be pending.
            if (!response.IsSuccess || !IsPending(response.Data) || stopwatch.Elapsed + KoganDefaults.TaskPollInterval > limit)
                return response;

            // The sleep cannot be cancelled.
            await Task.Delay(KoganDefaults.TaskPollInterval);
        }
    }

    /// <summary>
    /// Determines whether a task envelope represents an unfinished task.
    /// </summary>
    public static bool IsPending<TBody>(KoganEnvelope<TBody>? envelope)
    {
        // A null envelope or missing status counts as not pending, so polling stops.
        return string.Equals(envelope?.Status, KoganDefaults.StatusPending, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Gets categories for the given store code.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<CategoryPageResponse>>> GetCategoriesAsync(KoganAccount account, string storeCode, bool displayAll = true, int page = 1)
    {
        var query = new Dictionary<string, string>
        {
            ["store_code"] = storeCode
        };

        // display_all and page are mutually exclusive, and page is raised to at least 1.
        if (displayAll)
            query["display_all"] = "true";
        else
            query["page"] = Math.Max(1, page).ToString(CultureInfo.InvariantCulture);

        // Uses the timeout set for categories instead of the default request timeout.
        return await SendEnvelopeAsync<CategoryPageResponse>(account, HttpMethod.Get, KoganDefaults.CategoriesPath, query, timeout: TimeSpan.FromSeconds(KoganDefaults.CategoriesTimeoutSeconds));
    }

    /// <summary>
    /// Gets orders that match the specified criteria.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<List<KoganOrderDto>>>> GetOrdersAsync(KoganAccount account, string status, DateTime? startUtc = null, DateTime? endUtc = null, int? limit = null)
    {
        var query = new Dictionary<string, string>
        {
            ["status"] = status
        };

        if (startUtc.HasValue)
            query["start"] = FormatDate(startUtc.Value);

        if (endUtc.HasValue)
            query["end"] = FormatDate(endUtc.Value);

        // Comparing the nullable with > 0 is false for null, so a null, zero or negative limit
        // adds no parameter.
        if (limit > 0)
            query["limit"] = limit.Value.ToString(CultureInfo.InvariantCulture);

        return await SendEnvelopeAsync<List<KoganOrderDto>>(account, HttpMethod.Get, KoganDefaults.OrdersPath, query);
    }

    /// <summary>
    /// Gets a single order.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<KoganOrderDto>>> GetOrderAsync(KoganAccount account, string koganOrderId)
    {
        return await SendEnvelopeAsync<KoganOrderDto>(account, HttpMethod.Get, string.Format(CultureInfo.InvariantCulture, KoganDefaults.OrderPath, Uri.EscapeDataString(koganOrderId ?? string.Empty)));
    }

    /// <summary>
    /// Fulfils orders (tracking and/or cancellations).
    /// </summary>
    public virtual async Task<KoganResponse<List<KoganEnvelope<List<OrderItemFulfillmentResult>>>>> FulfillOrdersAsync(KoganAccount account, IList<OrderFulfillment> fulfillments)
    {
        // The endpoint returns a top-level list of envelopes, so SendAsync is called directly and
        // no envelope status is checked. Each envelope's own status is left to the caller.
        var response = await SendAsync<List<KoganEnvelope<List<OrderItemFulfillmentResult>>>>(account, HttpMethod.Post, KoganDefaults.FulfillPath, body: fulfillments);

        // An empty list, as well as a null one, is treated as a failure.
        if (response.IsSuccess && (response.Data is null || !response.Data.Any()))
        {
            response.IsSuccess = false;
            response.Error = "Kogan did not return any fulfilment results.";
        }

        return response;
    }

    /// <summary>
    /// Cancels an order with a cancellation code and reason.
    /// </summary>
    public virtual async Task<KoganResponse<KoganEnvelope<JToken>>> CancelOrderAsync(KoganAccount account, string koganOrderId, OrderCancellationRequest request)
    {
        // JToken keeps the envelope body as raw JSON, since no fixed shape is read here.
        return await SendEnvelopeAsync<JToken>(account, HttpMethod.Post, string.Format(CultureInfo.InvariantCulture, KoganDefaults.CancelOrderPath, Uri.EscapeDataString(koganOrderId ?? string.Empty)), body: request);
    }

    #endregion
}
