using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using Xunit;

public class BillingRulesTests {
    [Fact]
    public void OpenAiInputExcludesCacheAndClampsAtZero() {
        var report = new ProviderReport();
        BillingApi.ParsePage("{\"data\":[{\"start_time\":1700000000,\"results\":[{\"model\":\"m\",\"input_tokens\":100,\"input_cached_tokens\":80,"
            + "\"input_cache_write_tokens\":40,\"output_tokens\":10}]}],\"has_more\":false}", "openai", false, report);

        Assert.Equal(0, report.usage.input);
        Assert.Equal(110, report.usage.tokens);
        Assert.Equal(80, report.usage.cacheRead);
        Assert.Equal(40, report.usage.cacheWrite);
    }

    [Fact]
    public void AnthropicAddsBothCacheCreationPartsAndCountsCostInCents() {
        var report = new ProviderReport();
        string cursor = BillingApi.ParsePage("{\"data\":[{\"starting_at\":\"2026-12-01T00:00:00Z\",\"results\":[{\"model\":\"claude-x\",\"uncached_input_tokens\":100,"
            + "\"cache_read_input_tokens\":20,\"cache_creation\":{\"ephemeral_5m_input_tokens\":5,\"ephemeral_1h_input_tokens\":7},\"output_tokens\":30}]}],"
            + "\"has_more\":true,\"next_page\":\"n2\"}", "anthropic", false, report);
        BillingApi.ParsePage("{\"data\":[{\"starting_at\":\"2026-12-01T00:00:00Z\",\"results\":[{\"amount\":\"1234\",\"currency\":\"USD\"}]}],\"has_more\":false}",
            "anthropic", true, report);

        Assert.Equal("n2", cursor);
        Assert.Equal(100, report.usage.input);
        Assert.Equal(12, report.usage.cacheWrite);
        Assert.Equal(162, report.usage.tokens);
        Assert.Equal(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), report.buckets[0].t);
        Assert.Single(report.buckets);
        Assert.Equal(12.34, report.usage.cost, 6);
    }

    [Theory]
    [InlineData("{\"data\":[{\"start_time\":1,\"results\":[{\"amount\":{\"value\":3,\"currency\":\"eur\"}}]}],\"has_more\":false}", true)]
    [InlineData("{\"data\":[{\"start_time\":1,\"results\":[]}],\"has_more\":true}", false)]
    public void MalformedPagesFail(string json, bool cost) {
        Assert.Throws<FormatException>(() => BillingApi.ParsePage(json, "openai", cost, new ProviderReport()));
    }

    [Fact]
    public void PeriodStartCountsMonthMondayAndRollingWeeks() {
        var thursday = new DateTime(2026, 12, 17, 9, 30, 0, DateTimeKind.Local);
        var sunday = new DateTime(2026, 12, 20, 22, 0, 0, DateTimeKind.Local);

        Assert.Equal(new DateTime(2026, 12, 1), BillingApi.PeriodStart("month", "rolling", thursday));
        Assert.Equal(DateTimeKind.Local, BillingApi.PeriodStart("month", "rolling", thursday).Kind);
        Assert.Equal(new DateTime(2026, 12, 14), BillingApi.PeriodStart("week", "monday", thursday));
        Assert.Equal(new DateTime(2026, 12, 14), BillingApi.PeriodStart("week", "monday", sunday));
        Assert.Equal(new DateTime(2026, 12, 11), BillingApi.PeriodStart("week", "rolling", thursday));
        Assert.Equal(new DateTime(2026, 12, 17), BillingApi.PeriodStart("today", "rolling", thursday));
    }

    [Fact]
    public void QueryTakesUnixSecondsForOpenAiAndEscapedIsoForAnthropic() {
        var start = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        var end = new DateTime(2026, 12, 2, 6, 30, 0, DateTimeKind.Utc);

        Assert.Equal("start_time=1796083200&end_time=1796193000", BillingApi.Query("openai", start, end));
        var iso = "starting_at=2026-12-01T00%3A00%3A00Z&ending_at=2026-12-02T06%3A30%3A00Z";
        Assert.Equal(iso, BillingApi.Query("anthropic", start, end));

        var dotted = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        dotted.DateTimeFormat.TimeSeparator = ".";
        var saved = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = dotted;
        try { Assert.Equal(iso, BillingApi.Query("anthropic", start, end)); }
        finally { CultureInfo.CurrentCulture = saved; }
    }
}

public class UpdateManifestTests {
    const string Hash = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";

    static string Manifest(string product = "flux", string platform = "windows", string url = "https://updates.example/downloads/flux/TokenGlass-v0.1.4.zip", string sha = Hash) {
        return "{\"product\":\"" + product + "\",\"platform\":\"" + platform + "\",\"versionName\":\"v0.1.4\",\"url\":\"" + url + "\",\"sha256\":\"" + sha + "\"}";
    }

    [Fact]
    public void ValidManifestGivesVersionUrlAndLowercaseHash() {
        SiteUpdateManifest manifest = SiteUpdateManifest.Parse(Manifest());

        Assert.Equal("v0.1.4", manifest.VersionName);
        Assert.Equal("https://updates.example/downloads/flux/TokenGlass-v0.1.4.zip", manifest.DownloadUrl);
        Assert.Equal(Hash.ToLowerInvariant(), manifest.Sha256);
    }

    [Theory]
    [InlineData("product", "other")]
    [InlineData("platform", "linux")]
    [InlineData("url", "https://elsewhere.example/downloads/flux/TokenGlass.zip")]
    [InlineData("url", "https://updates.example:8443/downloads/flux/TokenGlass.zip")]
    [InlineData("url", "https://updates.example/files/TokenGlass.zip")]
    [InlineData("sha", "abc123")]
    public void EachWrongFieldRejectsTheManifest(string field, string value) {
        string json = field == "product" ? Manifest(product: value) : field == "platform" ? Manifest(platform: value) : field == "url" ? Manifest(url: value) : Manifest(sha: value);

        Assert.Throws<InvalidDataException>(() => SiteUpdateManifest.Parse(json));
    }

    [Fact]
    public void VerifySha256MatchesOnlyTheFilesOwnHash() {
        string file = Path.GetTempFileName();
        try {
            File.WriteAllText(file, "abc");
            Assert.True(SiteUpdateManifest.VerifySha256(file, "BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD"));
            File.WriteAllText(file, "abd");
            Assert.False(SiteUpdateManifest.VerifySha256(file, "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad"));
        } finally { File.Delete(file); }
    }
}

public class MoneyTests {
    [Fact]
    public void NormalizeGivesOneCodePerCurrency() {
        Assert.Equal("USD", CurrencyDisplay.Normalize("$"));
        Assert.Equal("USD", CurrencyDisplay.Normalize("usd"));
        Assert.Equal("CNY", CurrencyDisplay.Normalize("¥"));
        Assert.Equal("CNY", CurrencyDisplay.Normalize("rmb"));
        Assert.Equal("CNY", CurrencyDisplay.Normalize("cny"));
        Assert.Equal("EUR", CurrencyDisplay.Normalize("€"));
        Assert.Equal("GBP", CurrencyDisplay.Normalize("gbp"));
        Assert.Equal("", CurrencyDisplay.Normalize(null));
    }

    [Fact]
    public void ConvertUsesTheRateBothWaysAndLeavesOtherPairs() {
        Assert.Equal(72.0, CurrencyDisplay.Convert(10, "USD", "CNY", 7.2), 6);
        Assert.Equal(10.0, CurrencyDisplay.Convert(72, "¥", "usd", 7.2), 6);
        Assert.Equal(5.0, CurrencyDisplay.Convert(5, "EUR", "USD", 7.2), 6);
    }

    [Fact]
    public void FormatShowsOriginalOrConvertedAmounts() {
        Assert.Equal("$12.50", CurrencyDisplay.Format(12.5, "usd", "original", 7.1));
        Assert.Equal("¥71.00", CurrencyDisplay.Format(10, "USD", "CNY", 7.1));
        Assert.Equal("$10.00", CurrencyDisplay.Format(71, "CNY", "USD", 7.1));
        Assert.Equal("€3.00", CurrencyDisplay.Format(3, "EUR", "USD", 7.1));
        Assert.Equal("12.34 XYZ", CurrencyDisplay.Format(12.34, "xyz", "original", 7.1));
        Assert.Equal("0.00", CurrencyDisplay.Format(0, "", "CNY", 7.1));
    }

    [Fact]
    public void LedgersSurviveTheProviderSpendFile() {
        var ledgers = new Dictionary<string, SpendLedger> {
            { "deepseek", new SpendLedger { last = 12.5, currency = "CNY", days = new Dictionary<string, double> { { "2026-12-15", 1.25 } } } },
            { "moonshot", new SpendLedger() }
        };

        var back = new JavaScriptSerializer().Deserialize<Dictionary<string, SpendLedger>>(new JavaScriptSerializer().Serialize(ledgers));

        Assert.Equal(12.5, back["deepseek"].last);
        Assert.Equal("CNY", back["deepseek"].currency);
        Assert.Equal(1.25, back["deepseek"].days["2026-12-15"]);
        Assert.Equal(-1, back["moonshot"].last);
        Assert.Empty(back["moonshot"].days);
    }
}
