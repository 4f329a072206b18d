/*
 * Runs a single-instance WPF desktop app that fetches provider usage and cost reports. Main claims
 * a named mutex. A later launch instead signals a named auto-reset event and exits, and a
 * background thread in the first instance turns each signal into a dispatcher call on the primary
 * window. ProviderUsageApi.Fetch sends the "openrouter" kind to a single analytics POST and every
 * other kind to BillingApi, which pages through usage and cost GET endpoints and folds each page
 * into one shared ProviderReport. CurrencyDisplay formats amounts, SiteUpdateManifest validates
 * update manifests and file hashes, and the remaining classes hold native declarations, report
 * data and settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Text.RegularExpressions;

public class Program {
    private static readonly string ActivationEventName = "Local\\GatherFlux.Activate";
    /// <summary>
    /// Shared by Main and the listener thread, and disposed only in Main's finally block, after the
    /// listener has been told to stop.
    /// </summary>
    private static EventWaitHandle activationSignal;
    private static GlassWindow primaryWindow;
    /// <summary>
    /// Written on the main thread at shutdown and read by the listener thread after it wakes;
    /// volatile makes that write visible to the other thread.
    /// </summary>
    private static volatile bool shuttingDown;

    [STAThread]
    public static void Main() {
        // The event is opened before the mutex check so that a second instance can get a handle to
        // the same named event and set it.
        bool createdSignal;
        activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset,
            ActivationEventName, out createdSignal);
        bool createdMutex;
        // With initiallyOwned true, the first process holds the mutex on Main's thread until the
        // ReleaseMutex call in finally, which must run on that same thread.
        Mutex appMutex = new Mutex(true, "TokenGlass.SingleInstance", out createdMutex);
        // A second launch only wakes the first instance, releases its own handles and returns
        // without creating an Application.
        if (!createdMutex) {
            try { activationSignal.Set(); } catch { }
            activationSignal.Dispose(); appMutex.Dispose(); return;
        }
        try {
            Application app = new Application();
            primaryWindow = new GlassWindow();
            // The event is auto-reset, so each Set releases one WaitOne, and one activation
            // request becomes one ActivateMainApp call. If the wait throws, for example on a
            // disposed handle, the loop ends.
            var listener = new Thread(() => {
                while (!shuttingDown) {
                    try { activationSignal.WaitOne(); }
                    catch { break; }
                    // After a wake, shuttingDown is checked again so the Set made during shutdown
                    // does not activate a window that is closing.
                    if (shuttingDown) break;
                    // The field is copied to a local because finally sets it to null from another
                    // thread between the check and the call.
                    var primary = primaryWindow;
                    if (primary != null) {
                        // BeginInvoke queues the call on the window's dispatcher thread without
                        // blocking the listener, which returns straight to waiting.
                        try { primary.Dispatcher.BeginInvoke(new Action(primary.ActivateMainApp)); }
                        catch { }
                    }
                }
            });
            // As a background thread, a listener still blocked in WaitOne does not keep the
            // process alive after Main returns.
            listener.IsBackground = true;
            listener.Name = "GatherFluxActivationListener";
            listener.Start();
            // Blocks until the application shuts down, then control falls through to finally.
            app.Run(primaryWindow);
        } catch (Exception ex) { try { GlassWindow.Log("FATAL " + ex.ToString()); } catch { } } finally {
            // The flag is set before the event so the listener, once woken, sees it and leaves its
            // loop instead of waiting again.
            shuttingDown = true;
            try { activationSignal.Set(); } catch { }
            primaryWindow = null;
            activationSignal.Dispose();
            appMutex.ReleaseMutex(); appMutex.Dispose();
        }
    }
}

/// <summary>
/// Builds query strings and authenticated requests for the "openai" and "anthropic" kinds. It
/// merges paged usage and cost JSON into one ProviderReport.
/// </summary>
static class BillingApi {
    static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    public static bool Supports(string kind) { return kind == "openai" || kind == "anthropic"; }
    /// <summary>
    /// Returns the start of the reporting period, keeping now's Kind. Period values other than
    /// "month" and "week" return midnight of now.
    /// </summary>
    public static DateTime PeriodStart(string period, string weekMode, DateTime now) {
        if (period == "month") return new DateTime(now.Year, now.Month, 1, 0, 0, 0, now.Kind);
        if (period == "week") {
            var d = now.Date;
            // In "monday" mode, Wednesday gives (3+6)%7=2, so the week starts two days back;
            // Sunday gives 6. Any other mode returns now.Date minus 6 days, a rolling window of
            // seven calendar days including today.
            return d.AddDays(weekMode == "monday" ? -(((int)now.DayOfWeek + 6) % 7) : -6);
        }
        return now.Date;
    }
    /// <summary>
    /// The "openai" kind takes whole Unix seconds in UTC; for example, 1970-01-02 00:00Z becomes
    /// start_time=86400. Every other kind takes escaped ISO UTC timestamps.
    /// </summary>
    public static string Query(string kind, DateTime start, DateTime end) {
        if (kind == "openai")
            return "start_time=" + (long)(start.ToUniversalTime() - Epoch).TotalSeconds
                + "&end_time=" + (long)(end.ToUniversalTime() - Epoch).TotalSeconds;
        return "starting_at=" + Uri.EscapeDataString(start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture))
            + "&ending_at=" + Uri.EscapeDataString(end.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture));
    }
    public static string Get(string url, string key, string kind) {
        Uri uri;
        // Rejects non-absolute URLs, any scheme other than https, and URLs carrying user info,
        // before the key is attached.
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("HTTPS endpoint required");
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(uri);
        // Redirects are not followed, so the key header is sent only to the exact host given. Both
        // timeouts are 12 seconds.
        q.Method = "GET"; q.Accept = "application/json"; q.AllowAutoRedirect = false; q.Timeout = 12000; q.ReadWriteTimeout = 12000;
        // The "anthropic" kind sends the key as x-api-key with a version header; every other kind
        // sends a Bearer Authorization header.
        if (kind == "anthropic") { q.Headers["x-api-key"] = key; q.Headers["anthropic-version"] = "2023-06-01"; }
        else q.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
        using (HttpWebResponse r = (HttpWebResponse)q.GetResponse())
        {
            // With auto-redirect off, a 3xx status can reach this point, and it is turned into an
            // error instead of reading its body.
            if ((int)r.StatusCode >= 300) throw new InvalidOperationException("Endpoint redirect rejected");
            using (StreamReader s = new StreamReader(r.GetResponseStream())) return s.ReadToEnd();
        }
    }
    /// <summary>
    /// Maps a failure to a bilingual message. 401 and 403 mean a key without the needed rights, 429
    /// means rate limiting, and other HTTP codes are reported by number. A WebException with no
    /// HTTP response counts as a network failure, and any other exception counts as a bad response
    /// or endpoint.
    /// </summary>
    public static string Error(Exception ex) {
        WebException w = ex as WebException;
        if (w != null) {
            HttpWebResponse r = w.Response as HttpWebResponse;
            if (r != null) {
                // The error response is closed here because nothing else holds a reference that
                // would dispose it.
                int code = (int)r.StatusCode; r.Close();
                if (code == 401 || code == 403) return "需要有查询权限的 Admin API Key / Admin key required";
                if (code == 429) return "请求过于频繁，稍后重试 / Rate limited";
                return "查询失败 HTTP " + code;
            }
            return "网络连接失败或超时 / Network unavailable";
        }
        return "响应格式或接口配置无效 / Invalid response or endpoint";
    }
    static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object>; }
    static object Val(Dictionary<string, object> d, string key) { object value; return d == null || !d.TryGetValue(key, out value) ? null : value; }
    static double Num(object value) { return value == null ? 0 : Convert.ToDouble(value, CultureInfo.InvariantCulture); }
    static long Count(Dictionary<string, object> d, string key) { return (long)Num(Val(d, key)); }
    /// <summary>
    /// Adds one page of rows into report and returns the next-page cursor, or null on the last
    /// page. With cost true, only the cost total is added; otherwise buckets, usage totals and
    /// per-model stats are added. Any missing required field throws FormatException.
    /// </summary>
    public static string ParsePage(string json, string kind, bool cost, ProviderReport report) {
        var root = Obj(new JavaScriptSerializer().DeserializeObject(json));
        var data = Val(root, "data") as object[];
        if (data == null) throw new FormatException("Missing data");
        foreach (object row in data) {
            var b = Obj(row); var results = Val(b, "results") as object[];
            if (results == null) throw new FormatException("Missing results");
            var bucket = new HourBucket();
            // A bucket's t is Unix seconds. The "openai" kind already sends it that way, while
            // other kinds send a timestamp that is parsed as UTC and converted.
            if (kind == "openai") bucket.t = Count(b, "start_time");
            else bucket.t = (long)(DateTime.Parse(Convert.ToString(Val(b, "starting_at")), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal) - Epoch).TotalSeconds;
            foreach (object item in results) {
                var r = Obj(item); if (r == null) throw new FormatException("Invalid row");
                if (cost) {
                    if (kind == "openai") {
                        var amount = Obj(Val(r, "amount"));
                        if (amount == null || Val(amount, "value") == null) throw new FormatException("Missing amount");
                        // Only USD amounts are added for the "openai" kind; any other currency
                        // fails the page instead of being mixed into the sum.
                        if (!string.Equals(Convert.ToString(Val(amount, "currency")), "usd", StringComparison.OrdinalIgnoreCase)) throw new FormatException("Unsupported currency");
                        report.usage.cost += Num(Val(amount, "value"));
                    } else {
                        if (Val(r, "amount") == null) throw new FormatException("Missing amount");
                        // The "anthropic" amount is divided by 100 before being added, so 250 adds
                        // 2.50.
                        report.usage.cost += Num(Val(r, "amount")) / 100.0;
                    }
                    continue;
                }
                // The JSON field names differ by kind, but both kinds fill the same bucket fields.
                long cacheRead = Count(r, kind == "openai" ? "input_cached_tokens" : "cache_read_input_tokens");
                long cacheWrite = kind == "openai" ? Count(r, "input_cache_write_tokens") : Count(Obj(Val(r, "cache_creation")), "ephemeral_5m_input_tokens") + Count(Obj(Val(r, "cache_creation")), "ephemeral_1h_input_tokens");
                long rawInput = Count(r, kind == "openai" ? "input_tokens" : "uncached_input_tokens");
                // The "openai" input_tokens figure includes cached tokens, so they are subtracted
                // and the result is floored at zero: input 1000, cached 300, cache write 100
                // leaves 600. The "anthropic" uncached count is used as it is.
                bucket.input += kind == "openai" ? Math.Max(0, rawInput - cacheRead - cacheWrite) : rawInput;
                bucket.output += Count(r, "output_tokens"); bucket.cacheRead += cacheRead; bucket.cacheWrite += cacheWrite;
                // The total has the same meaning for both kinds: the "openai" kind's raw input
                // already holds the cache tokens, so 1000 input plus 200 output gives 1200, while
                // the "anthropic" kind adds the cache counts explicitly.
                bucket.tokens += kind == "openai" ? rawInput + Count(r, "output_tokens") : rawInput + cacheRead + cacheWrite + Count(r, "output_tokens");
                bucket.msgs += Count(r, "num_model_requests");
                string model = Convert.ToString(Val(r, "model"));
                if (!string.IsNullOrWhiteSpace(model)) {
                    // Linear search by exact model name; a name not seen before appends a new
                    // ModelStat, so each name appears once per report.
                    ModelStat stat = null; foreach (ModelStat m in report.models) if (m.model == model) { stat = m; break; }
                    if (stat == null) { stat = new ModelStat { model = model }; report.models.Add(stat); }
                    stat.input += kind == "openai" ? Math.Max(0, rawInput - cacheRead - cacheWrite) : rawInput;
                    stat.output += Count(r, "output_tokens"); stat.tokens += kind == "openai" ? rawInput + Count(r, "output_tokens") : rawInput + cacheRead + cacheWrite + Count(r, "output_tokens");
                    stat.msgs += Count(r, kind == "openai" ? "num_model_requests" : "requests");
                }
            }
            // Cost pages create no buckets, so a report's buckets come only from usage pages.
            if (!cost) {
                report.buckets.Add(bucket); report.usage.input += bucket.input; report.usage.output += bucket.output;
                report.usage.cacheRead += bucket.cacheRead; report.usage.cacheWrite += bucket.cacheWrite;
                report.usage.tokens += bucket.tokens; report.usage.msgs += bucket.msgs;
            }
        }
        // A has_more value that is missing or not a JSON boolean counts as false.
        bool hasMore = Val(root, "has_more") is bool && (bool)Val(root, "has_more");
        string next = Convert.ToString(Val(root, "next_page"));
        // has_more without a cursor throws instead of returning null, which would silently stop
        // paging on a partial result.
        if (hasMore && string.IsNullOrEmpty(next)) throw new FormatException("Missing cursor");
        return hasMore ? next : null;
    }
    /// <summary>
    /// Follows cursors until a page returns null. The cursor is appended as &amp;page=, which
    /// assumes url already carries a query string.
    /// </summary>
    static void FetchPages(string url, ProviderCfg provider, bool cost, ProviderReport report) {
        string page = null; var seen = new HashSet<string>();
        // At most 64 requests per endpoint. A 65th page, or a cursor seen before, throws instead
        // of looping forever.
        for (int i = 0; i < 64; i++) {
            string json = Get(url + (page == null ? "" : "&page=" + Uri.EscapeDataString(page)), provider.key, provider.kind);
            string cursor = ParsePage(json, provider.kind, cost, report);
            if (cursor == null) return;
            if (!seen.Add(cursor)) throw new FormatException("Repeated cursor");
            page = cursor;
        }
        throw new FormatException("Pagination limit exceeded");
    }
    /// <summary>
    /// Usage is fetched before cost because cost lands in report.usage.cost. In the other order,
    /// resetting usage after a usage failure would erase a cost already fetched. Each half fails on
    /// its own: its data is reset and error holds the latest message.
    /// </summary>
    public static ProviderReport Fetch(ProviderCfg provider, DateTime start, DateTime end) {
        var report = new ProviderReport();
        // Daily buckets with limit=31 allow a month of days per page; longer ranges continue
        // through the cursor loop.
        string baseUrl = provider.baseUrl.TrimEnd('/'), range = Query(provider.kind, start, end) + "&bucket_width=1d&limit=31";
        string usagePath = provider.kind == "openai" ? "/v1/organization/usage/completions" : "/v1/organizations/usage_report/messages";
        string costPath = provider.kind == "openai" ? "/v1/organization/costs" : "/v1/organizations/cost_report";
        // Usage is grouped by model so that each row names a model for the per-model stats.
        try { FetchPages(baseUrl + usagePath + "?" + range + "&group_by[]=model", provider, false, report);
            report.models.Sort(delegate(ModelStat a, ModelStat b) { return b.tokens.CompareTo(a.tokens); }); report.usageOk = true; }
        catch (Exception ex) { report.usage = new UsageData(); report.buckets.Clear(); report.models.Clear(); report.error = Error(ex); }
        try { FetchPages(baseUrl + costPath + "?" + range, provider, true, report); report.costOk = true; }
        catch (Exception ex) { report.usage.cost = 0; report.error = Error(ex); }
        report.fetchedAt = DateTime.UtcNow;
        return report;
    }
}

static class ProviderUsageApi {
    public static bool Supports(string kind) { return BillingApi.Supports(kind) || kind == "openrouter"; }
    static Dictionary<string, object> Obj(object value) { return value as Dictionary<string, object>; }
    static object Val(Dictionary<string, object> d, string key) { object value; return d == null || !d.TryGetValue(key, out value) ? null : value; }
    /// <summary>
    /// Unlike BillingApi's Num, text that is not numeric gives 0 instead of throwing; "1234.6"
    /// rounds to 1235.
    /// </summary>
    static long Count(Dictionary<string, object> d, string key) {
        object value = Val(d, key); if (value == null) return 0;
        double number; if (!double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number)) return 0;
        return (long)Math.Round(number);
    }
    static double Amount(Dictionary<string, object> d, string key) {
        object value = Val(d, key); if (value == null) return 0;
        double number; return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out number) ? number : 0;
    }
    /// <summary>
    /// Uses the same https and user-info checks and the same redirect refusal as BillingApi.Get,
    /// but POSTs a UTF-8 JSON body with a Bearer key and a 15-second timeout.
    /// </summary>
    static string Post(string url, string key, string body) {
        Uri uri;
        if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || !string.IsNullOrEmpty(uri.UserInfo))
            throw new InvalidOperationException("HTTPS endpoint required");
        HttpWebRequest q = (HttpWebRequest)WebRequest.Create(uri);
        q.Method = "POST"; q.ContentType = "application/json"; q.Accept = "application/json";
        q.AllowAutoRedirect = false; q.Timeout = 15000; q.ReadWriteTimeout = 15000;
        q.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        // ContentLength is set from the encoded byte count, not the string length, before the
        // request stream is opened.
        q.ContentLength = bytes.Length;
        using (Stream s = q.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
        using (HttpWebResponse r = (HttpWebResponse)q.GetResponse())
        {
            if ((int)r.StatusCode >= 300) throw new InvalidOperationException("Endpoint redirect rejected");
            using (StreamReader s = new StreamReader(r.GetResponseStream())) return s.ReadToEnd();
        }
    }
    /// <summary>
    /// One analytics query returns per-day, per-model rows. These are merged into one bucket per
    /// UTC day plus per-model totals, and all row costs are summed. Any failure resets the whole
    /// report, so usageOk and costOk always end up equal.
    /// </summary>
    static ProviderReport FetchOpenRouter(ProviderCfg provider, DateTime start, DateTime end) {
        ProviderReport report = new ProviderReport();
        // A blank baseUrl falls back to the public default host; a given one has trailing slashes
        // removed.
        string baseUrl = string.IsNullOrWhiteSpace(provider.baseUrl) ? "https://openrouter.ai" : provider.baseUrl.TrimEnd('/');
        // Start and end are written as UTC ISO timestamps inside the JSON text.
        string body = "{\"metrics\":[\"tokens_total\",\"request_count\",\"total_usage\"],\"dimensions\":[\"model\"],\"granularity\":\"day\",\"limit\":1000,\"time_range\":{\"start\":\"" + start.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\",\"end\":\"" + end.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + "\"}}";
        var daily = new Dictionary<string, HourBucket>();
        try {
            string json = Post(baseUrl + "/api/v1/analytics/query", provider.key, body);
            var root = Obj(new JavaScriptSerializer().DeserializeObject(json));
            var data = Obj(Val(root, "data"));
            var rows = Val(data, "data") as object[];
            if (rows == null) throw new FormatException("Missing analytics data");
            foreach (object item in rows) {
                var row = Obj(item);
                if (row == null) throw new FormatException("Invalid analytics row");
                string date = Convert.ToString(Val(row, "date__day")); DateTime day;
                if (string.IsNullOrEmpty(date) || !DateTime.TryParse(date, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out day))
                    throw new FormatException("Missing analytics date");
                string key = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                HourBucket bucket;
                // Rows for different models on the same day share one bucket, keyed by the day's
                // yyyy-MM-dd; t is that day's midnight in Unix seconds.
                if (!daily.TryGetValue(key, out bucket)) { bucket = new HourBucket { t = (long)(day.Date - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds }; daily[key] = bucket; }
                long tokens = Count(row, "tokens_total"); bucket.tokens += tokens; bucket.msgs += Count(row, "request_count");
                report.usage.cost += Amount(row, "total_usage");
                string model = Convert.ToString(Val(row, "model"));
                if (!string.IsNullOrWhiteSpace(model)) {
                    ModelStat stat = null; foreach (ModelStat m in report.models) if (m.model == model) { stat = m; break; }
                    if (stat == null) { stat = new ModelStat { model = model }; report.models.Add(stat); }
                    stat.tokens += tokens; stat.msgs += Count(row, "request_count");
                }
            }
            // Only tokens and msgs are filled per bucket here, so the input and output totals stay
            // 0 for this kind.
            foreach (HourBucket bucket in daily.Values) { report.buckets.Add(bucket); report.usage.input += bucket.input; report.usage.output += bucket.output; report.usage.tokens += bucket.tokens; report.usage.msgs += bucket.msgs; }
            // Dictionary order is not guaranteed, so buckets are sorted by time ascending, and
            // models by tokens descending, matching BillingApi.
            report.buckets.Sort(delegate(HourBucket a, HourBucket b) { return a.t.CompareTo(b.t); });
            report.models.Sort(delegate(ModelStat a, ModelStat b) { return b.tokens.CompareTo(a.tokens); });
            report.usageOk = true; report.costOk = true;
        } catch (Exception ex) { report.usage = new UsageData(); report.buckets.Clear(); report.models.Clear(); report.error = BillingApi.Error(ex); }
        report.fetchedAt = DateTime.UtcNow;
        return report;
    }
    public static ProviderReport Fetch(ProviderCfg provider, DateTime start, DateTime end) {
        if (provider.kind == "openrouter") return FetchOpenRouter(provider, start, end);
        return BillingApi.Fetch(provider, start, end);
    }
}

/// <summary>
/// Balances keep their raw value and the provider's own currency; MoneyText converts them once,
/// here, at the user's manual "1 USD = CNY" reference rate.
/// </summary>
static class CurrencyDisplay {
    /// <summary>
    /// Maps symbols and aliases to codes: "$" to USD, "rmb" to CNY, " gbp " to GBP. Null becomes an
    /// empty string.
    /// </summary>
    public static string Normalize(string currency) {
        string c = (currency ?? "").Trim();
        if (c == "$" || c.Equals("usd", StringComparison.OrdinalIgnoreCase)) return "USD";
        if (c == "¥" || c.Equals("cny", StringComparison.OrdinalIgnoreCase) || c.Equals("rmb", StringComparison.OrdinalIgnoreCase)) return "CNY";
        if (c == "€") return "EUR";
        return c.ToUpperInvariant();
    }
    /// <summary>
    /// Example: 10 USD to CNY at 7.10 gives 71.0, and 71 CNY to USD gives 10.
    /// </summary>
    public static double Convert(double value, string from, string to, double usdCnyRate) {
        from = Normalize(from); to = Normalize(to);
        if (from == "USD" && to == "CNY") return value * usdCnyRate;
        if (from == "CNY" && to == "USD") return value / usdCnyRate;
        // The same currency, or a pair without a rate, stays as it is.
        return value;
    }
    /// <summary>
    /// Only converts between USD and CNY. Format(2, "$", "cny", 7.1) gives "¥14.20", while "GBP"
    /// with 3 gives "3.00 GBP". A display value such as "original" normalizes to neither code, so
    /// nothing is converted.
    /// </summary>
    public static string Format(double value, string currency, string displayCurrency, double usdCnyRate) {
        string cur = Normalize(currency), shown = Normalize(displayCurrency);
        // "original" shows the value as it is; USD and CNY convert only what has a rate.
        if ((shown == "USD" || shown == "CNY") && (cur == "USD" || cur == "CNY")) { value = Convert(value, cur, shown, usdCnyRate); cur = shown; }
        string number = value.ToString("0.00", CultureInfo.InvariantCulture);
        if (cur == "USD") return "$" + number;
        if (cur == "CNY") return "¥" + number;
        if (cur == "EUR") return "€" + number;
        return cur == "" ? number : number + " " + cur;
    }
}

/// <summary>
/// Holds one update offer after Parse has checked every field. VerifySha256 checks a downloaded
/// file against the stored hash.
/// </summary>
sealed class SiteUpdateManifest {
    internal string VersionName; internal string DownloadUrl; internal string Sha256;
    /// <summary>
    /// Throws InvalidDataException unless product and platform match and the version, URL and hash
    /// all pass their checks. The stored hash is lowercased.
    /// </summary>
    internal static SiteUpdateManifest Parse(string json) {
        var document = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        if (document == null || !document.ContainsKey("product") || Convert.ToString(document["product"]) != "flux" ||
            !document.ContainsKey("platform") || Convert.ToString(document["platform"]) != "windows")
            throw new InvalidDataException("Invalid product or platform");
        // versionName wins over version when both are present.
        string versionName = document.ContainsKey("versionName")
            ? Convert.ToString(document["versionName"])
            : (document.ContainsKey("version") ? Convert.ToString(document["version"]) : null);
        string rawUrl = document.ContainsKey("url") ? Convert.ToString(document["url"]) : null;
        string sha = document.ContainsKey("sha256") ? Convert.ToString(document["sha256"]) : null;
        Uri uri;
        if (string.IsNullOrEmpty(versionName) || !Regex.IsMatch(versionName, @"^v?\d+\.\d+\.\d+(?:\.\d+)?(?:\s*Revise\d+)?$", RegexOptions.IgnoreCase) ||
            !Uri.TryCreate(rawUrl, UriKind.Absolute, out uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !string.Equals(uri.Host, "updates.example", StringComparison.OrdinalIgnoreCase) ||
            !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) ||
            !uri.AbsolutePath.StartsWith("/downloads/", StringComparison.Ordinal) ||
            !uri.AbsolutePath.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrEmpty(sha) || !Regex.IsMatch(sha, "^[a-fA-F0-9]{64}$"))
            throw new InvalidDataException("Invalid website update manifest");
        return new SiteUpdateManifest { VersionName = versionName, DownloadUrl = uri.AbsoluteUri, Sha256 = sha.ToLowerInvariant() };
    }
    /// <summary>
    /// A malformed expected value returns false before the file is opened. A missing or unreadable
    /// file still throws from File.OpenRead.
    /// </summary>
    internal static bool VerifySha256(string file, string expected) {
        if (string.IsNullOrEmpty(expected) || !Regex.IsMatch(expected, "^[a-fA-F0-9]{64}$")) return false;
        using (SHA256 sha = SHA256.Create()) using (var stream = File.OpenRead(file)) {
            // The hash bytes become dash-free lowercase hex, and the comparison ignores case, so
            // uppercase expected values also match.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>
/// P/Invoke declarations for window frame attributes, window regions, window and cursor queries,
/// and process power throttling, together with the constants and structs they take.
/// </summary>
internal class Native {
    [DllImport("dwmapi.dll")] public static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
    public const int DWMWA_NCRENDERING_POLICY = 2, DWMWA_USE_IMMERSIVE_DARK_MODE = 20, DWMWA_WINDOW_CORNER_PREFERENCE = 33, DWMWA_BORDER_COLOR = 34, DWMWA_SYSTEMBACKDROP_TYPE = 38;

    [DllImport("dwmapi.dll")] public static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS m);
    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] public static extern IntPtr FindWindow(string className, string windowName);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
    [DllImport("user32.dll")] public static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] public static extern int GetSystemMetrics(int nIndex);
    public const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
    [DllImport("user32.dll")] public static extern int SetWindowRgn(IntPtr hwnd, IntPtr hrgn, bool redraw);
    [DllImport("gdi32.dll")] public static extern IntPtr CreateRoundRectRgn(int nLeft, int nTop, int nRight, int nBottom, int nWidthEllipse, int nHeightEllipse);
    [StructLayout(LayoutKind.Sequential)] public struct MARGINS { public int cxLeftWidth, cxRightWidth, cyTopHeight, cyBottomHeight; }
    [StructLayout(LayoutKind.Sequential)] public struct RECT { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential)] public struct POINT { public int X, Y; }
    /// <summary>
    /// Takes a PROCESS_POWER_THROTTLING_STATE, whose size is passed separately in size.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool SetProcessInformation(IntPtr hProcess, int infoClass, ref PROCESS_POWER_THROTTLING_STATE info, uint size);
    public const int ProcessPowerThrottling = 4;
    public const uint PROCESS_POWER_THROTTLING_CURRENT_VERSION = 1;
    public const uint PROCESS_POWER_THROTTLING_EXECUTION_SPEED = 0x1;
    [StructLayout(LayoutKind.Sequential)]
    public struct PROCESS_POWER_THROTTLING_STATE {
        public uint Version, ControlMask, StateMask;
    }
}
/// <summary>
/// Holds aggregated figures for today, week, month and total, a bucket list per period, and
/// per-model and per-provider breakdowns.
/// </summary>
internal class StatsData { public bool ok; public long generatedAt; public UsageData today = new UsageData(),
        week = new UsageData(), month = new UsageData(), total = new UsageData();
    public List<HourBucket> buckets = new List<HourBucket>(), bucketsWeek = new List<HourBucket>(), bucketsMonth = new List<HourBucket>();
    public List<ModelStat> models = new List<ModelStat>(); public List<ProviderUsageStat> providers = new List<ProviderUsageStat>();
}
internal class UsageData { public long tokens, input, output, cacheRead, cacheWrite, msgs; public double cost; }
/// <summary>
/// t is a bucket start in Unix seconds, as set by both report parsers.
/// </summary>
internal class HourBucket { public long t; public long tokens, input, output, cacheRead, cacheWrite, msgs; public double cost; }
/// <summary>
/// For the "openrouter" kind only tokens and msgs are filled; BillingApi also fills input and
/// output.
/// </summary>
internal class ModelStat { public string model; public long tokens, msgs; public double cost; public long input; public long output; }
/// <summary>
/// One provider's official usage and cost for a period; fetchedAt is UTC.
/// </summary>
internal class ProviderReport { public UsageData usage = new UsageData(); public bool usageOk, costOk;
    public List<ModelStat> models = new List<ModelStat>(); public List<HourBucket> buckets = new List<HourBucket>();
    public string error; public DateTime fetchedAt; }
/// <summary>
/// A provider's balance drops by local day ("yyyy-MM-dd"); last is -1 until a first balance.
/// </summary>
internal class SpendLedger { public double last = -1; public string currency = ""; public Dictionary<string, double> days = new Dictionary<string, double>(); }
internal class ProviderUsageStat { public string provider; public UsageData today = new UsageData(), week = new UsageData(), month = new UsageData(); }
/// <summary>
/// kind selects the fetch path: "openrouter" goes to the analytics query, "openai" and "anthropic"
/// go to BillingApi. baseUrl may be blank only for "openrouter".
/// </summary>
internal class ProviderCfg { public string id = "", name = "", key = "", baseUrl = "", balancePath = "", kind = ""; public double monthlyBudgetUsd; }
/// <summary>
/// num starts as NaN and offline as true, so a new instance reads as having no balance.
/// </summary>
internal class BalInfo { public bool loaded; public string text = ""; public bool offline = true; public bool noApi = false; public double num = double.NaN; public string cur = ""; }
internal class Config {
    public int taskbarOffset; public bool showWidget; public bool ecoFirst; public double lastUpdateCheck;
    public bool warnBalance;
    /// <summary>
    /// The default "original" is neither USD nor CNY, so CurrencyDisplay.Format shows amounts
    /// unconverted with it.
    /// </summary>
    public string displayCurrency = "original"; public double usdCnyRate = 7.10; public string theme = "dark"; public string accent = "#7CC7FF";
    public string appStyle = "liquid"; public string appBackgroundPath = "";
    public int appBackgroundOpacity = 68;
    /// <summary>
    /// The default period "today" takes PeriodStart's fallback branch, which returns midnight of
    /// the current day.
    /// </summary>
    public double glass = 1.0; public int refreshSec = 15; public string form = "widget"; public string density = "normal"; public string period = "today";
    /// <summary>
    /// PeriodStart treats any weekMode other than "monday", including the default "rolling", as a
    /// seven-day window ending today.
    /// </summary>
    public string weekMode = "rolling"; public bool topmost = true; public bool autoHideGames = true; public bool autostart = true;
    public string key = ""; public string provider = "deepseek"; public string usageSource = "auto"; public List<ProviderCfg> providers = new List<ProviderCfg>();
    /// <summary>
    /// -1 marks a position that has not been set yet.
    /// </summary>
    public double widgetX = -1, widgetY = -1, barX = -1, barY = -1;
    public double permX = -1;
    public int frost = 70; public string sideEdge = "right"; public double sideY = -1;
    public string lang = "zh";
    public string animSpeed = "normal";
    public int colorDepth = 2;
    public bool liquidFlow = true;
    public string perfMode = "auto";
    public int animFps = 30;
    public bool checkUpdates = true;
    public string dismissedUpdate = "";
    public string updateDoneSeen = "";
    public double warnBalanceAmount = 20;
}
