using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Xunit;

// Official usage sync as BeginReport runs it: ProviderUsageApi.Fetch against an HTTPS listener of
// the test's own on 127.0.0.1.
public class ProviderUsageTests {
    const string AdminKeyRequired = "需要有查询权限的 Admin API Key / Admin key required";
    const string InvalidResponse = "响应格式或接口配置无效 / Invalid response or endpoint";
    const string Costs = "{\"data\":[{\"start_time\":1700000000,\"results\":[{\"amount\":{\"value\":1.25,\"currency\":\"usd\"}},{\"amount\":{\"value\":0.5,\"currency\":\"USD\"}}]}],\"has_more\":false}";

    static ProviderUsageTests() {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
    }

    static ProviderCfg Provider(string kind, HttpsStub stub) {
        return new ProviderCfg { id = kind, kind = kind, key = "sk-admin", baseUrl = stub.BaseUrl + "/" };
    }

    [Fact]
    public void OpenAiUsageFollowsPagesSortsModelsAndSumsCost() {
        using (var stub = new HttpsStub((method, path, body) => {
            if (path.StartsWith("/v1/organization/costs?")) return Tuple.Create(200, Costs);
            if (path.Contains("&page=p2"))
                return Tuple.Create(200, "{\"data\":[{\"start_time\":1700086400,\"results\":[{\"model\":\"gpt-b\",\"input_tokens\":5000,\"output_tokens\":500,\"num_model_requests\":3},"
                    + "{\"model\":\"gpt-a\",\"input_tokens\":10,\"output_tokens\":5,\"num_model_requests\":1}]}],\"has_more\":false}");
            return Tuple.Create(200, "{\"data\":[{\"start_time\":1700000000,\"results\":[{\"model\":\"gpt-a\",\"input_tokens\":1000,\"input_cached_tokens\":600,"
                + "\"input_cache_write_tokens\":100,\"output_tokens\":50,\"num_model_requests\":2}]}],\"has_more\":true,\"next_page\":\"p2\"}");
        })) {
            ProviderReport report = ProviderUsageApi.Fetch(Provider("openai", stub), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow);

            Assert.True(report.usageOk);
            Assert.True(report.costOk);
            Assert.Null(report.error);
            Assert.Equal(1050 + 5515, report.usage.tokens);
            Assert.Equal(300 + 5010, report.usage.input);
            Assert.Equal(600, report.usage.cacheRead);
            Assert.Equal(6, report.usage.msgs);
            Assert.Equal(2, report.buckets.Count);
            Assert.Equal(new[] { "gpt-b", "gpt-a" }, report.models.ConvertAll(m => m.model));
            Assert.Equal(1065, report.models[1].tokens);
            Assert.Equal(1.75, report.usage.cost, 6);
            Assert.Contains("Bearer sk-admin", stub.Authorizations);
        }
    }

    [Theory]
    [InlineData("repeated cursor", InvalidResponse)]
    [InlineData("401", AdminKeyRequired)]
    public void FailedUsageIsZeroedWhileCostStillRuns(string failure, string message) {
        using (var stub = new HttpsStub((method, path, body) => {
            if (path.StartsWith("/v1/organization/costs?")) return Tuple.Create(200, Costs);
            if (failure == "401") return Tuple.Create(401, "{\"error\":\"unauthorized\"}");
            return Tuple.Create(200, "{\"data\":[{\"start_time\":1700000000,\"results\":[{\"model\":\"gpt-a\",\"input_tokens\":7,\"output_tokens\":3}]}],\"has_more\":true,\"next_page\":\"same\"}");
        })) {
            ProviderReport report = ProviderUsageApi.Fetch(Provider("openai", stub), DateTime.UtcNow.AddDays(-1), DateTime.UtcNow);

            Assert.False(report.usageOk);
            Assert.Equal(message, report.error);
            Assert.Equal(0, report.usage.tokens);
            Assert.Empty(report.buckets);
            Assert.Empty(report.models);
            Assert.True(report.costOk);
            Assert.Equal(1.75, report.usage.cost, 6);
        }
    }

    [Fact]
    public void OpenRouterMergesRowsPerUtcDayInTimeOrder() {
        using (var stub = new HttpsStub((method, path, body) => Tuple.Create(method == "POST" && path == "/api/v1/analytics/query" ? 200 : 404,
            "{\"data\":{\"data\":[{\"date__day\":\"2026-12-02\",\"model\":\"m-b\",\"tokens_total\":300,\"request_count\":3,\"total_usage\":0.3},"
            + "{\"date__day\":\"2026-12-01\",\"model\":\"m-a\",\"tokens_total\":100,\"request_count\":1,\"total_usage\":0.1},"
            + "{\"date__day\":\"2026-12-02\",\"model\":\"m-a\",\"tokens_total\":50,\"request_count\":2,\"total_usage\":0.05}]}}"))) {
            ProviderReport report = ProviderUsageApi.Fetch(Provider("openrouter", stub), DateTime.UtcNow.AddDays(-14), DateTime.UtcNow);

            Assert.True(report.usageOk);
            Assert.True(report.costOk);
            Assert.Equal(2, report.buckets.Count);
            Assert.Equal(new DateTimeOffset(2026, 12, 1, 0, 0, 0, TimeSpan.Zero).ToUnixTimeSeconds(), report.buckets[0].t);
            Assert.Equal(100, report.buckets[0].tokens);
            Assert.Equal(350, report.buckets[1].tokens);
            Assert.Equal(5, report.buckets[1].msgs);
            Assert.Equal(450, report.usage.tokens);
            Assert.Equal(0.45, report.usage.cost, 6);
            Assert.Equal(new[] { "m-b", "m-a" }, report.models.ConvertAll(m => m.model));
        }
    }
}

/// <summary>
/// A small HTTPS server on 127.0.0.1 with the self-signed localhost.pfx: each request goes to
/// respond(method, path and query, body), which gives the status and the JSON body.
/// </summary>
sealed class HttpsStub : IDisposable {
    readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    readonly X509Certificate2 certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "localhost.pfx"), "");
    readonly Func<string, string, string, Tuple<int, string>> respond;
    public readonly List<string> Authorizations = new List<string>();

    public HttpsStub(Func<string, string, string, Tuple<int, string>> respond) {
        this.respond = respond;
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string BaseUrl { get { return "https://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port; } }

    void Serve() {
        try {
            while (true) {
                using (TcpClient client = listener.AcceptTcpClient())
                using (var tls = new SslStream(client.GetStream())) {
                    tls.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    Answer(tls);
                }
            }
        } catch (SocketException) { } catch (ObjectDisposedException) { }
    }

    void Answer(Stream stream) {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) {
            int b = stream.ReadByte();
            if (b < 0) return;
            head.Append((char)b);
        }
        string[] lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
        string[] request = lines[0].Split(' ');
        int length = 0;
        foreach (string line in lines) {
            int colon = line.IndexOf(':');
            if (colon < 0) continue;
            string name = line.Substring(0, colon).Trim().ToLowerInvariant(), value = line.Substring(colon + 1).Trim();
            if (name == "content-length") length = int.Parse(value);
            if (name == "authorization") lock (Authorizations) Authorizations.Add(value);
        }
        var body = new byte[length];
        for (int read = 0; read < length;) read += stream.Read(body, read, length - read);
        Tuple<int, string> answer = respond(request[0], request[1], Encoding.UTF8.GetString(body));
        byte[] content = Encoding.UTF8.GetBytes(answer.Item2);
        byte[] status = Encoding.ASCII.GetBytes("HTTP/1.1 " + answer.Item1 + " Stub\r\nContent-Type: application/json\r\nContent-Length: " + content.Length + "\r\nConnection: close\r\n\r\n");
        stream.Write(status, 0, status.Length);
        stream.Write(content, 0, content.Length);
        stream.Flush();
    }

    public void Dispose() { listener.Stop(); }
}
