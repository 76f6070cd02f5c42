// Stand-in for the remote modeling service (/telrinor), the sign-in service (/auth/guide) and the plug-in package feed; a local test server, not the product's services.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

var port = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("LORLARIA_SERVER_PORT") ?? "0";
var packageDir = args.Length > 1 ? args[1] : Environment.GetEnvironmentVariable("LORLARIA_PACKAGE_DIR") ?? "";
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://[::1]:{port}");
var app = builder.Build();

const int ChunkSize = 8 * 1024;           // the stand-in cuts uploads into 8 KiB chunks so every upload is really chunked
const double UsdPerSquareMeter = 2.0;     // the stand-in's price per metered (pricing) square metre
var uploads = new ConcurrentDictionary<string, Upload>();
var files = new ConcurrentDictionary<string, byte[]>();
var jobs = new ConcurrentDictionary<string, Job>();
var paid = false;

static IResult Error(int status, string code, string detail) =>
    Results.Json(new JsonObject { ["detail"] = detail, ["code"] = code }, statusCode: status);
static string NewId() => Guid.NewGuid().ToString("N");
static async Task<JsonObject> Body(HttpRequest r)
{
    try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject ?? new JsonObject(); }
    catch { return new JsonObject(); }
}

// Every /telrinor call carries "Authorization: Bearer <key>".
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/telrinor/") && !(ctx.Request.Headers.Authorization.ToString() is var a && a.StartsWith("Bearer ") && a.Length > 7))
    {
        await Error(401, "MISSING_API_KEY", "缺少 API Key。").ExecuteAsync(ctx);
        return;
    }
    await next();
});

// ---- modeling service ----
app.MapGet("/telrinor/models", () => Error(401, "INVALID_API_KEY", "API Key 无效或已停用。"));
app.MapGet("/telrinor/me", () => Error(401, "INVALID_API_KEY", "API Key 无效或已停用。"));

app.MapPost("/telrinor/upload/init", async (HttpRequest r) =>
{
    var b = await Body(r);
    long size = (long?)b["file_size"] ?? 0;
    var sha = ((string)b["file_sha256"] ?? "").Trim().ToLowerInvariant();
    if (size <= 0 || sha.Length != 64) return Error(400, "INVALID_UPLOAD", "file_size 或 file_sha256 无效。");
    int chunk = Math.Clamp((int?)b["chunk_size"] ?? ChunkSize, 1, ChunkSize);
    var up = new Upload(NewId(), size, sha, chunk, (int)((size + chunk - 1) / chunk));
    uploads[up.Id] = up;
    return Results.Json(new JsonObject { ["upload_id"] = up.Id, ["chunk_size"] = chunk, ["total_chunks"] = up.Total });
});

app.MapPut("/telrinor/upload/{id}/chunks/{index:int}", async (string id, int index, HttpRequest r) =>
{
    if (!uploads.TryGetValue(id, out var up)) return Error(404, "UPLOAD_NOT_FOUND", "上传会话不存在。");
    if (index < 0 || index >= up.Total) return Error(400, "CHUNK_OUT_OF_RANGE", $"分片序号 {index} 超出范围。");
    var ms = new MemoryStream();
    await r.Body.CopyToAsync(ms);
    var data = ms.ToArray();
    if (Fault.CorruptNextChunk) { Fault.CorruptNextChunk = false; if (data.Length > 0) data[0] ^= 0xFF; }
    var expectedLength = (int)Math.Min(up.ChunkSize, up.Size - (long)index * up.ChunkSize);
    if (data.Length != expectedLength) return Error(400, "CHUNK_SIZE_MISMATCH", $"分片 {index} 长度 {data.Length} 与预期 {expectedLength} 不符。");
    var crc = r.Headers["X-Chunk-CRC32"].ToString().Trim();
    if (!string.Equals(crc, Crc32(data), StringComparison.OrdinalIgnoreCase))
        return Error(400, "CHUNK_CRC_MISMATCH", $"分片 {index} 的 CRC32 校验失败。");
    up.Chunks[index] = data;
    return Results.Json(new JsonObject { ["upload_id"] = id, ["chunk_index"] = index, ["received"] = true });
});

app.MapPost("/telrinor/upload/{id}/complete", async (string id, HttpRequest r) =>
{
    if (!uploads.TryGetValue(id, out var up)) return Error(404, "UPLOAD_NOT_FOUND", "上传会话不存在。");
    var b = await Body(r);
    if (((int?)b["total_chunks"] ?? -1) != up.Total) return Error(400, "CHUNK_COUNT_MISMATCH", "分片总数与上传会话不符。");
    var missing = Enumerable.Range(0, up.Total).Where(i => !up.Chunks.ContainsKey(i)).ToList();
    if (missing.Count > 0) return Error(400, "UPLOAD_INCOMPLETE", $"缺少分片：{string.Join(",", missing)}。");
    var content = Enumerable.Range(0, up.Total).SelectMany(i => up.Chunks[i]).ToArray();
    var sha = Convert.ToHexStringLower(SHA256.HashData(content));
    if (sha != up.Sha256 || !string.Equals(sha, ((string)b["file_sha256"] ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
        return Error(400, "SHA256_MISMATCH", "文件 SHA-256 校验失败。");
    uploads.TryRemove(id, out _);
    var token = NewId();
    files[token] = content;
    return Results.Json(new JsonObject { ["file_token"] = token, ["file_size"] = content.Length });
});

app.MapPost("/telrinor/process-3dm-remote-async", async (HttpRequest r) =>
{
    var b = await Body(r);
    if (!files.TryGetValue((string)b["file_token"] ?? "", out var content)) return Error(404, "FILE_TOKEN_NOT_FOUND", "file_token 无效或已过期。");
    if (string.IsNullOrWhiteSpace((string)b["model"])) return Error(400, "INVALID_MODEL", "未指定模型。");
    if (!paid) return Error(402, "INSUFFICIENT_BALANCE", "账户余额不足，请充值后再提交远端任务。");
    var job = new Job(NewId(), content, ((string)b["workpiece_label"] ?? "").Trim(), (double?)b["thickness"] ?? 0);
    jobs[job.Id] = job;
    return Results.Json(new JsonObject { ["job_id"] = job.Id, ["status"] = "queued" });
});

// A job moves one step per status poll: queued -> running -> completed (or failed when the model cannot be processed).
app.MapGet("/telrinor/status/{id}", (string id) =>
{
    if (!jobs.TryGetValue(id, out var job)) return Error(404, "JOB_NOT_FOUND", "任务不存在。");
    lock (job)
    {
        job.Polls++;
        if (job.State == "queued" && job.Polls >= 2) { job.State = "running"; job.StartedAt = DateTime.UtcNow; }
        else if (job.State == "running")
        {
            job.FinishedAt = DateTime.UtcNow;
            try { job.Stats = Manufacturing.Compute(job.Content, job.Thickness); job.State = "completed"; }
            catch (Exception ex) { job.State = "failed"; job.Message = ex.Message; }
        }
        var o = new JsonObject
        {
            ["job_id"] = id, ["status"] = job.State, ["message"] = job.Message,
            ["started_at"] = job.StartedAt, ["finished_at"] = job.FinishedAt,
        };
        if (job.State == "completed")
        {
            double area = job.Stats.PricingAreaM2, cost = Math.Round(area * UsdPerSquareMeter, 4);
            o["download_url"] = $"/telrinor/result/{id}";
            o["result_json_url"] = $"/telrinor/result/{id}/json";
            o["billing"] = new JsonObject
            {
                ["currency"] = "USD", ["metered_area"] = area, ["metered_area_text"] = $"{area:0.####} m²",
                ["actual_cost_usd"] = cost, ["actual_cost_text"] = $"${cost:0.00}", ["status"] = "charged", ["message"] = "已按计价面积扣费。",
            };
        }
        return Results.Json(o);
    }
});

app.MapGet("/telrinor/result/{id}", (string id) =>
    !jobs.TryGetValue(id, out var job) ? Error(404, "JOB_NOT_FOUND", "任务不存在。")
    : job.State != "completed" ? Error(409, "RESULT_NOT_READY", "任务尚未完成。")
    : Results.Bytes(job.Content, "application/octet-stream", "result.3dm"));

app.MapGet("/telrinor/result/{id}/json", (string id) =>
{
    if (!jobs.TryGetValue(id, out var job)) return Error(404, "JOB_NOT_FOUND", "任务不存在。");
    if (job.State != "completed") return Error(409, "RESULT_NOT_READY", "任务尚未完成。");
    var s = job.Stats;
    var totals = new JsonObject
    {
        ["weld_length_m"] = s.WeldLengthM, ["bend_knife_count"] = s.BendKnifeCount, ["groove_count"] = s.GrooveCount,
        ["groove_length_m"] = s.GrooveLengthM, ["blank_length_m"] = s.BlankLengthM, ["blank_width_m"] = s.BlankWidthM,
        ["blank_area_m2"] = s.BlankAreaM2, ["usable_area_m2"] = s.UsableAreaM2, ["pricing_area_m2"] = s.PricingAreaM2,
    };
    var wp = new JsonObject { ["workpiece_label"] = job.Label, ["part_number"] = s.PartNumber, ["has_arc_board"] = s.HasArcBoard, ["totals"] = totals };
    return Results.Json(new JsonObject { ["job_id"] = id, ["status"] = job.State, ["manufacturing_stats"] = new JsonObject { ["workpieces"] = new JsonArray(wp) } });
});

// Calls for tests only (nothing in the plug-in calls them): mark the account paid; corrupt the next chunk in transit.
app.MapPost("/_test/billing/paid", () => { paid = true; return Results.Json(new JsonObject { ["paid"] = true }); });
app.MapPost("/_test/corrupt-next-chunk", () => { Fault.CorruptNextChunk = true; return Results.Json(new JsonObject { ["armed"] = true }); });

// ---- sign-in service: a plain stand-in that refuses every sign-in ----
app.MapPost("/auth/guide/send-sms", () => Error(503, "SMS_UNAVAILABLE", "本地替身服务不发送短信验证码。"));
app.MapPost("/auth/guide/login", () => Error(401, "INVALID_CODE", "验证码错误或已过期。"));
app.MapPost("/auth/guide/password-login", () => Error(401, "INVALID_CREDENTIALS", "账号或密码错误。"));
app.MapMethods("/auth/guide/{*rest}", new[] { "GET", "POST" }, () => Error(401, "UNAUTHORIZED", "登录状态无效，请重新登录。"));

// ---- generic package feed: <packageDir>/<owner>/<package>/<version>/<file> ----
string PackageDir(string owner, string name) => Path.Combine(packageDir, owner, name);
bool BasicAuth(HttpRequest r) => r.Headers.Authorization.ToString().StartsWith("Basic ");
app.MapGet("/api/v1/packages/{owner}/generic/{name}/-/latest", (string owner, string name, HttpRequest r) =>
{
    if (!BasicAuth(r)) return Error(401, "UNAUTHORIZED", "需要登录。");
    var dir = PackageDir(owner, name);
    var latest = Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Path.GetFileName).OrderBy(VersionKey).LastOrDefault() : null;
    return latest == null ? Error(404, "NOT_FOUND", "软件包不存在。") : Results.Json(new JsonObject { ["version"] = latest });
});
app.MapGet("/api/v1/packages/{owner}/generic/{name}/{version}/files", (string owner, string name, string version, HttpRequest r) =>
{
    if (!BasicAuth(r)) return Error(401, "UNAUTHORIZED", "需要登录。");
    var dir = Path.Combine(PackageDir(owner, name), version);
    if (!Directory.Exists(dir) || version.Contains("..")) return Error(404, "NOT_FOUND", "版本不存在。");
    return Results.Json(new JsonArray(Directory.GetFiles(dir).Select(f => (JsonNode)new JsonObject { ["name"] = Path.GetFileName(f), ["size"] = new FileInfo(f).Length }).ToArray()));
});
app.MapGet("/api/packages/{owner}/generic/{name}/{version}/{file}", (string owner, string name, string version, string file, HttpRequest r) =>
{
    if (!BasicAuth(r)) return Error(401, "UNAUTHORIZED", "需要登录。");
    var path = Path.Combine(PackageDir(owner, name), version, file);
    return version.Contains("..") || file.Contains("..") || !File.Exists(path) ? Error(404, "NOT_FOUND", "文件不存在。") : Results.File(path, "application/octet-stream");
});

app.MapFallback(() => Error(404, "NOT_FOUND", "Not Found"));

await app.StartAsync();
var addresses = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses;
Console.WriteLine(addresses.First());
await app.WaitForShutdownAsync();

static string VersionKey(string v) => string.Join(".", v.TrimStart('v', 'V').Split('.', '-').Select(p => int.TryParse(p, out var n) ? n.ToString("D10") : p));

static string Crc32(byte[] data)
{
    uint crc = 0xFFFFFFFF;
    foreach (var b in data)
    {
        crc ^= b;
        for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
    }
    return (crc ^ 0xFFFFFFFF).ToString("x8");
}

sealed class Upload(string id, long size, string sha256, int chunkSize, int total)
{
    public string Id { get; } = id;
    public long Size { get; } = size;
    public string Sha256 { get; } = sha256;
    public int ChunkSize { get; } = chunkSize;
    public int Total { get; } = total;
    public ConcurrentDictionary<int, byte[]> Chunks { get; } = new();
}

sealed class Job(string id, byte[] content, string label, double thickness)
{
    public double Thickness { get; } = thickness;
    public string Id { get; } = id;
    public byte[] Content { get; } = content;
    public string Label { get; } = label;
    public string State { get; set; } = "queued";
    public string Message { get; set; } = "";
    public int Polls { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public Manufacturing.Stats Stats { get; set; }
}

static class Fault { public static volatile bool CorruptNextChunk; }
