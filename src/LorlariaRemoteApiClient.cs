/*
 * Sends a Rhino Brep to a remote HTTP service for processing and returns the resulting file bytes,
 * with optional billing and manufacturing figures. ExecuteWorkpiece runs the sequence: it writes
 * the Brep to a temporary .3dm file and reads it back, hashes it with SHA-256, and uploads it in
 * CRC-tagged chunks under an upload id. The upload is then exchanged for a file token, which is
 * submitted as a job that is polled until it finishes, after which the result is downloaded. Every
 * request uses one shared HttpClient with a Bearer key and blocks on the async call, and JSON
 * calls go through SendJson and EnsureSuccess, which turn HTTP, empty and non-JSON replies into
 * LorlariaRemoteApiException. URLs are rebuilt from ResolveBaseRoot on each call, so the
 * environment variables and override files are read again every time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ModelingCommands
{
    /// <summary>
    /// Holds no state apart from the shared HttpClient, and every operation is synchronous, so the
    /// calling thread blocks through the whole upload, poll and download.
    /// </summary>
    internal static class LorlariaRemoteApiClient
    {
        // 服务根地址解析顺序：
        // 1) 环境变量 MODELING_COMMANDS_EXPAND_REMOTE_BASE_URL（优先），其次旧变量 EXPAND_PLUGIN_BASE_URL
        // 2) 插件 DLL 同目录或用户应用支持目录下的覆盖文件（单行 URL，见 EnumerateBaseRootOverridePaths）
        // 3) 否则使用下列默认地址
        private const string BaseRoot = "https://modeling-service.example";

        internal static string ResolveBaseRoot()
        {
            var env = Environment.GetEnvironmentVariable("MODELING_COMMANDS_EXPAND_REMOTE_BASE_URL");
            if (!string.IsNullOrWhiteSpace(env))
                return env.Trim().TrimEnd('/');

            var legacyEnv = Environment.GetEnvironmentVariable("EXPAND_PLUGIN_BASE_URL");
            if (!string.IsNullOrWhiteSpace(legacyEnv))
                return legacyEnv.Trim().TrimEnd('/');

            var fromFile = ReadBaseRootOverrideFile();
            if (!string.IsNullOrWhiteSpace(fromFile))
                return (fromFile ?? string.Empty).Trim().TrimEnd('/');

            return BaseRoot;
        }

        /// <summary>
        /// Walks the candidate paths in order and returns the trimmed whole content of the first
        /// file that is not blank. A missing, empty or unreadable file is skipped, and null means
        /// no override applies.
        /// </summary>
        private static string ReadBaseRootOverrideFile()
        {
            foreach (var path in EnumerateBaseRootOverridePaths())
            {
                // Any I/O or permission error on one candidate is swallowed so the next path can
                // still be tried.
                try
                {
                    if (!File.Exists(path))
                        continue;

                    var line = File.ReadAllText(path).Trim();
                    if (!string.IsNullOrWhiteSpace(line))
                        return line;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Lazy iterator, so ReadBaseRootOverrideFile stops producing paths once a file yields a
        /// URL. Order: the new file name and then the older one beside the plugin assembly, then
        /// the new and older files under the user's Library/Application Support folder.
        /// </summary>
        private static IEnumerable<string> EnumerateBaseRootOverridePaths()
        {
            string assemblyPath = null;
            // If the location is unavailable or empty, the two assembly-directory candidates are
            // simply dropped.
            try
            {
                assemblyPath = Assembly.GetExecutingAssembly().Location;
            }
            catch
            {
                assemblyPath = null;
            }

            if (!string.IsNullOrWhiteSpace(assemblyPath))
            {
                var assemblyDir = Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrWhiteSpace(assemblyDir))
                {
                    yield return Path.Combine(assemblyDir, "ModelingCommands.expand-remote-base-url.txt");
                    yield return Path.Combine(assemblyDir, "ExpandPlugin.base-url.txt");
                }
            }

            // The Library/Application Support layout is combined onto the profile folder on any
            // platform; if it does not exist, the File.Exists checks just fail.
            var homeDir = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrWhiteSpace(homeDir))
            {
                yield return Path.Combine(homeDir, "Library", "Application Support", "ModelingCommands", "expand-remote-base-url.txt");
                yield return Path.Combine(homeDir, "Library", "Application Support", "ExpandPlugin", "base-url.txt");
            }
        }

        /// <summary>
        /// All job endpoints sit under this sub-path. Server paths that start with '/' are resolved
        /// against the bare root in ToAbsoluteUrl instead.
        /// </summary>
        private static string ResolveTelrinorRoot()
        {
            return ResolveBaseRoot() + "/telrinor";
        }
        /// <summary>
        /// One client is shared by every request in the process. The 10-minute timeout applies to
        /// each single request, such as one chunk PUT or the result download, not to the whole job;
        /// polling has its own 30-minute deadline.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10),
        };

        /// <summary>
        /// Checks a key by listing models. Any HTTP or parse failure surfaces from SendJson as
        /// LorlariaRemoteApiException, and a successful reply whose data array is missing or empty
        /// is rejected too. When the base is localhost or 127.x, the check is skipped and the key
        /// is never sent.
        /// </summary>
        internal static void ValidateApiKey(string apiKey)
        {
            if (ShouldSkipApiKeyValidationForLocalTesting())
                return;

            var response = SendJson<ModelListResponse>(
                HttpMethod.Get,
                ResolveTelrinorRoot() + "/models",
                apiKey,
                payload: null);

            if (response.Data == null || response.Data.Count == 0)
            {
                throw new LorlariaRemoteApiException("INVALID_RESPONSE", "服务端没有返回可用模型列表。");
            }
        }

        /// <summary>
        /// Fetches the account behind the key from '/me'; errors from SendJson propagate unchanged.
        /// </summary>
        internal static PluginApiKeyAccountResponse GetApiKeyAccount(string apiKey)
        {
            return SendJson<PluginApiKeyAccountResponse>(
                HttpMethod.Get,
                ResolveTelrinorRoot() + "/me",
                apiKey,
                payload: null);
        }

        private static bool ShouldSkipApiKeyValidationForLocalTesting()
        {
            var baseUrl = ResolveBaseRoot();
            if (string.IsNullOrWhiteSpace(baseUrl))
                return false;

            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri == null)
                return false;

            var host = uri.Host ?? string.Empty;
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
                return true;

            return host.StartsWith("127.", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Runs the full remote round trip for one workpiece and blocks until it is done. The steps
        /// must stay in this order because each needs an id from the previous reply: the upload id
        /// for chunks, the file token for submission, and the job id for polling and the result
        /// URL. A LorlariaRemoteApiException from any step ends the run, except in the statistics
        /// fetch, which only logs. The callback may be null.
        /// </summary>
        internal static LorlariaRemoteExecutionResult ExecuteWorkpiece(
            LorlariaSelectedWorkpiece workpiece,
            LorlariaRemoteParameters parameters,
            LorlariaRemoteFlavor flavor,
            string apiKey,
            Action<string> progressCallback = null)
        {
            InvokeProgress(progressCallback, "正在上传工件模型到远端服务。");
            var content = SerializeWorkpiece(workpiece.Brep);
            // The hash covers exactly the bytes that get uploaded and is sent to both init and
            // complete, so the server can check the assembled file.
            var sha256 = ComputeSha256Hex(content);

            var upload = InitUpload(apiKey, content.Length, sha256);
            UploadChunks(apiKey, upload.UploadId, upload.ChunkSize, content);

            // total_chunks comes from the init reply here, while UploadChunks derives its own
            // count from the returned chunk size.
            var uploadComplete = CompleteUpload(apiKey, upload.UploadId, sha256, upload.TotalChunks);

            InvokeProgress(progressCallback, "上传完成，正在创建远端任务。");
            var submit = SubmitJob(apiKey, uploadComplete.FileToken, workpiece.Label, parameters, flavor);

            InvokeProgress(progressCallback, "远端任务已提交，正在等待执行。");
            var status = WaitForCompletion(apiKey, submit.JobId, progressCallback);

            // An empty value means the status carried no usable download URL. This is reported
            // with the server's message when there is one.
            var downloadUrl = ResolveResultDownloadUrl(submit.JobId, status.DownloadUrl);
            if (string.IsNullOrWhiteSpace(downloadUrl))
            {
                throw new LorlariaRemoteApiException(
                    "RESULT_NOT_READY",
                    string.IsNullOrWhiteSpace(status.Message) ? "远端任务已结束，但没有返回结果文件。" : status.Message);
            }

            InvokeProgress(progressCallback, "远端结果已就绪，正在下载结果文件。");
            var resultBytes = DownloadResult(apiKey, downloadUrl);

            // Statistics are optional: a missing result_json_url or any failure gives null instead
            // of aborting a job whose file has already downloaded.
            var manufacturingStats = TryFetchManufacturingStats(apiKey, status.ResultJsonUrl, workpiece.Label);

            InvokeProgress(progressCallback, "结果文件下载完成，准备导入 Rhino。");
            // Timestamps are converted to UTC, and billing becomes a summary only when the final
            // status carried a billing object.
            return new LorlariaRemoteExecutionResult(
                resultBytes,
                submit.JobId,
                NormalizeUtc(status.StartedAt),
                NormalizeUtc(status.FinishedAt),
                status.Billing?.ToSummary(),
                manufacturingStats);
        }

        /// <summary>
        /// Requests 8 MiB (8,388,608-byte) chunks. The server's reply decides the upload id, chunk
        /// size and chunk count used afterwards.
        /// </summary>
        private static UploadInitResponse InitUpload(string apiKey, long fileSize, string sha256)
        {
            var request = new UploadInitRequest
            {
                FileName = "modelingcommands-lorlaria-remote-workpiece.3dm",
                FileSize = fileSize,
                FileSha256 = sha256,
                ChunkSize = 8 * 1024 * 1024,
            };

            return SendJson<UploadInitResponse>(
                HttpMethod.Post,
                ResolveTelrinorRoot() + "/upload/init",
                apiKey,
                request);
        }

        /// <summary>
        /// Sends the content as consecutive PUTs indexed from 0, each carrying its CRC-32 in a
        /// header. Example: 20,971,520 bytes with 8,388,608-byte chunks gives ceil(2.5) = 3 chunks
        /// at offsets 0, 8,388,608 and 16,777,216, the last one 4,194,304 bytes long. Empty content
        /// sends no request. The first failing chunk throws through EnsureSuccess, and no later
        /// chunk is sent.
        /// </summary>
        private static void UploadChunks(
            string apiKey,
            string uploadId,
            int chunkSize,
            byte[] content)
        {
            // A zero or negative chunk size from the server is clamped to 1 byte per chunk, so the
            // count and offsets stay defined.
            var effectiveChunkSize = Math.Max(chunkSize, 1);
            var totalChunks = (int)Math.Ceiling(content.Length / (double)effectiveChunkSize);

            for (var chunkIndex = 0; chunkIndex < totalChunks; chunkIndex++)
            {
                var offset = chunkIndex * effectiveChunkSize;
                var length = Math.Min(effectiveChunkSize, content.Length - offset);
                var chunk = new byte[length];
                Buffer.BlockCopy(content, offset, chunk, 0, length);

                var url = $"{ResolveTelrinorRoot()}/upload/{uploadId}/chunks/{chunkIndex}";
                using (var request = BuildRequest(HttpMethod.Put, url, apiKey))
                {
                    // The checksum covers only this chunk's bytes.
                    request.Headers.Add("X-Chunk-CRC32", Crc32Hex(chunk));
                    request.Content = new ByteArrayContent(chunk);

                    using (var response = HttpClient.SendAsync(request).GetAwaiter().GetResult())
                    {
                        EnsureSuccess(response);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the upload. The file token in the reply, not the upload id, is what the job
        /// submission refers to.
        /// </summary>
        private static UploadCompleteResponse CompleteUpload(string apiKey, string uploadId, string sha256, int totalChunks)
        {
            var request = new UploadCompleteRequest
            {
                FileSha256 = sha256,
                TotalChunks = totalChunks,
            };

            return SendJson<UploadCompleteResponse>(
                HttpMethod.Post,
                ResolveTelrinorRoot() + "/upload/" + uploadId + "/complete",
                apiKey,
                request);
        }

        /// <summary>
        /// Maps the user's parameters onto the job request. The endpoint is asynchronous, so the
        /// reply only carries a job id to poll.
        /// </summary>
        private static SubmitResponse SubmitJob(
            string apiKey,
            string fileToken,
            string workpieceLabel,
            LorlariaRemoteParameters parameters,
            LorlariaRemoteFlavor flavor)
        {
            // MinArcLength is sent as JSON null unless IncludeMinArcLength is set, because
            // Newtonsoft writes null properties by default. return_file and return_error are
            // requested; return_status is not.
            var request = new SubmitRequest
            {
                FileToken = fileToken,
                WorkpieceLabel = workpieceLabel ?? string.Empty,
                Model = flavor.ModelId,
                Thickness = parameters.Thickness,
                FoldHeightMin = parameters.FoldHeightMin,
                FoldHeightMax = parameters.FoldHeightMax,
                MinArcSagitta = parameters.MinArcSagitta,
                MinArcLength = parameters.IncludeMinArcLength ? parameters.MinArcLength : null,
                ReturnFile = true,
                ReturnStatus = false,
                ReturnError = true
            };

            return SendJson<SubmitResponse>(
                HttpMethod.Post,
                ResolveTelrinorRoot() + "/process-3dm-remote-async",
                apiKey,
                request);
        }

        /// <summary>
        /// Polls the status endpoint about once a second for up to 30 minutes and reports each poll
        /// through the callback. 'completed' and 'completed_with_errors' return the status,
        /// 'failed' and 'cancelled' throw, and any other state keeps polling. Passing the deadline
        /// throws TIMEOUT.
        /// </summary>
        private static StatusResponse WaitForCompletion(
            string apiKey,
            string jobId,
            Action<string> progressCallback)
        {
            var deadline = DateTime.UtcNow.AddMinutes(30.0);
            // Set on the first finished poll whose billing is still settling, and kept across
            // later polls so the grace window counts from that moment.
            DateTime? billingSettlingDeadlineUtc = null;

            while (DateTime.UtcNow < deadline)
            {
                var status = SendJson<StatusResponse>(
                    HttpMethod.Get,
                    ResolveTelrinorRoot() + "/status/" + jobId,
                    apiKey,
                    payload: null);

                var state = (status.Status ?? string.Empty).Trim();
                // BuildProgressMessage prefers the server's own message, so the callback shows
                // that text whenever it is present.
                InvokeProgress(progressCallback, BuildProgressMessage(state, status.Message));

                if (string.Equals(state, "completed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(state, "completed_with_errors", StringComparison.OrdinalIgnoreCase))
                {
                    // A finished job may report billing before its cost is final, so polling goes
                    // on for up to 8 seconds to let it settle. Example: the job finishes with
                    // pending billing at t=0, polls repeat each second, and the first poll at or
                    // after t=8 s returns the status even if billing is still pending.
                    if (IsBillingStillSettling(status.Billing))
                    {
                        billingSettlingDeadlineUtc = billingSettlingDeadlineUtc ?? DateTime.UtcNow.AddSeconds(8.0);
                        if (DateTime.UtcNow < billingSettlingDeadlineUtc.Value)
                        {
                            Thread.Sleep(1000);
                            continue;
                        }
                    }

                    return status;
                }

                // The exception code prefers the billing status over the job state. The message
                // falls back from the job message to the billing message, then to a generic text.
                if (string.Equals(state, "failed", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(state, "cancelled", StringComparison.OrdinalIgnoreCase))
                {
                    var message = !string.IsNullOrWhiteSpace(status.Message)
                        ? status.Message
                        : (status.Billing?.Message ?? "远端任务失败。");
                    throw new LorlariaRemoteApiException(status.Billing?.Status ?? state, message);
                }

                // Also reached for unknown or blank states, which are treated as still running.
                Thread.Sleep(1000);
            }

            throw new LorlariaRemoteApiException("TIMEOUT", "远端任务等待超时。");
        }

        /// <summary>
        /// Settling means a billing status of 'pending' (trimmed, any case), or a blank status with
        /// neither cost nor metered area yet. Example: status '' with ActualCostUsd 1.2 counts as
        /// settled; status '' with both values null does not. A missing billing object counts as
        /// settled.
        /// </summary>
        private static bool IsBillingStillSettling(BillingDto billing)
        {
            if (billing == null)
                return false;

            var status = (billing.Status ?? string.Empty).Trim();
            if (string.Equals(status, "pending", StringComparison.OrdinalIgnoreCase))
                return true;

            if (string.IsNullOrWhiteSpace(status) && !billing.ActualCostUsd.HasValue && !billing.MeteredArea.HasValue)
                return true;

            return false;
        }

        /// <summary>
        /// The URL may be relative or absolute and is resolved with ToAbsoluteUrl; the request uses
        /// the same Bearer key. Exceptions are written to the Rhino command line instead of being
        /// thrown.
        /// </summary>
        private static LorlariaRemoteManufacturingStats TryFetchManufacturingStats(
            string apiKey,
            string resultJsonUrl,
            string workpieceLabel)
        {
            if (string.IsNullOrWhiteSpace(resultJsonUrl))
                return null;

            try
            {
                var payload = SendJson<JObject>(
                    HttpMethod.Get,
                    ToAbsoluteUrl(resultJsonUrl),
                    apiKey,
                    payload: null);

                return ParseManufacturingStats(payload, workpieceLabel);
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("AEA 制造统计同步失败：{0}", ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Gathers candidate workpiece objects, first from the top-level
        /// manufacturing_stats.workpieces and then from each
        /// results[i].compute_result.manufacturing_stats.workpieces. It picks one by label and
        /// reads its totals. Every field is nullable, so a missing or unparsable value stays null.
        /// </summary>
        private static LorlariaRemoteManufacturingStats ParseManufacturingStats(JObject payload, string workpieceLabel)
        {
            var workpieces = new List<JToken>();
            AppendWorkpieceTokens(workpieces, ReadToken(payload, "manufacturing_stats", "workpieces"));

            if (ReadToken(payload, "results") is JArray results)
            {
                foreach (var item in results)
                {
                    AppendWorkpieceTokens(
                        workpieces,
                        ReadToken(item, "compute_result", "manufacturing_stats", "workpieces"));
                }
            }

            var selected =
                SelectManufacturingWorkpiece(workpieces, workpieceLabel);
            if (selected == null)
                return null;

            // Totals may sit in a nested 'totals' object or directly on the workpiece; the
            // workpiece itself is the fallback.
            var totals =
                ReadToken(selected, "totals")
                ?? ReadToken(selected, "Totals")
                ?? selected;

            // HasArcBoard is read from the workpiece itself, while the other values come from
            // totals. For pricing area, the first of its alternative keys that is present wins.
            return new LorlariaRemoteManufacturingStats
            {
                WeldLengthMeters = ReadFiniteNumber(totals, "weld_length_m", "WeldLengthM", "weldLengthM"),
                BendKnifeCount = ReadFiniteNumber(totals, "bend_knife_count", "BendKnifeCount", "bendKnifeCount"),
                GrooveCount = ReadFiniteNumber(totals, "groove_count", "GrooveCount", "grooveCount"),
                GrooveLengthMeters = ReadFiniteNumber(totals, "groove_length_m", "GrooveLengthM", "grooveLengthM"),
                HasArcBoard = ReadNullableBool(selected, "has_arc_board", "HasArcBoard", "hasArcBoard"),
                BlankLengthMeters = ReadFiniteNumber(totals, "blank_length_m", "BlankLengthM", "blankLengthM"),
                BlankWidthMeters = ReadFiniteNumber(totals, "blank_width_m", "BlankWidthM", "blankWidthM"),
                BlankAreaSquareMeters = ReadFiniteNumber(totals, "blank_area_m2", "BlankAreaM2", "blankAreaM2"),
                UsableAreaSquareMeters = ReadFiniteNumber(totals, "usable_area_m2", "UsableAreaM2", "usableAreaM2"),
                PricingAreaSquareMeters = ReadFiniteNumber(
                    totals,
                    "pricing_area_m2",
                    "pricing_area_active_m2",
                    "PricingAreaActiveM2",
                    "pricingAreaActiveM2")
            };
        }

        /// <summary>
        /// Accepts an array, keeping only its object elements, or a single object. Null tokens,
        /// JSON nulls and scalars add nothing.
        /// </summary>
        private static void AppendWorkpieceTokens(List<JToken> target, JToken source)
        {
            if (target == null || source == null || source.Type == JTokenType.Null)
                return;

            if (source is JArray array)
            {
                foreach (var item in array)
                {
                    if (item != null && item.Type == JTokenType.Object)
                        target.Add(item);
                }
                return;
            }

            if (source.Type == JTokenType.Object)
                target.Add(source);
        }

        /// <summary>
        /// Compares the trimmed label, ignoring case, with each workpiece's label, part number or
        /// id, and returns the first hit in gathered order. With a blank label or no match, the
        /// first workpiece is used, so statistics come back whenever any workpiece exists. Example:
        /// label 'P-12' matches an item whose part_number is 'p-12'.
        /// </summary>
        private static JToken SelectManufacturingWorkpiece(IReadOnlyList<JToken> workpieces, string workpieceLabel)
        {
            if (workpieces == null || workpieces.Count == 0)
                return null;

            var label = (workpieceLabel ?? string.Empty).Trim();
            if (label.Length > 0)
            {
                var matched = workpieces.FirstOrDefault(item =>
                    string.Equals(
                        ReadText(item, "workpiece_label", "WorkpieceLabel", "workpieceLabel"),
                        label,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        ReadText(item, "part_number", "PartNumber", "partNumber"),
                        label,
                        StringComparison.OrdinalIgnoreCase)
                    || string.Equals(
                        ReadText(item, "workpiece_id", "WorkpieceId", "workpieceId"),
                        label,
                        StringComparison.OrdinalIgnoreCase));

                if (matched != null)
                    return matched;
            }

            return workpieces[0];
        }

        /// <summary>
        /// Follows the names one level at a time, using KeysEqual so naming styles need not match.
        /// It returns null as soon as a step is not an object or the property is absent. If several
        /// properties match one name, the first in document order wins. An empty path returns the
        /// token itself.
        /// </summary>
        private static JToken ReadToken(JToken token, params string[] path)
        {
            var current = token;
            foreach (var name in path)
            {
                if (!(current is JObject obj))
                    return null;

                var property = obj.Properties().FirstOrDefault(prop => KeysEqual(prop.Name, name));
                current = property?.Value;
                if (current == null)
                    return null;
            }

            return current;
        }

        /// <summary>
        /// Returns the first candidate whose string form is not blank, trimmed. Numbers are
        /// accepted through their string form, so a numeric workpiece_id 7 reads as '7'.
        /// </summary>
        private static string ReadText(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                var value = ReadToken(token, name)?.ToString() ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(value))
                    return value.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Takes the first candidate that gives a finite number: JSON numbers are used directly and
        /// strings are parsed with the invariant culture. Example: "2.5" reads as 2.5, while "2,5"
        /// fails and the next name is tried. A string such as "NaN" parses but is skipped as
        /// non-finite.
        /// </summary>
        private static double? ReadFiniteNumber(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                var value = ReadToken(token, name);
                if (value == null || value.Type == JTokenType.Null)
                    continue;

                double number;
                if (value.Type == JTokenType.Float || value.Type == JTokenType.Integer)
                    number = value.Value<double>();
                else if (!double.TryParse(value.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number))
                    continue;

                if (!double.IsNaN(number) && !double.IsInfinity(number))
                    return number;
            }

            return null;
        }

        /// <summary>
        /// Accepts JSON booleans, or values reading 1/0, true/false, yes/no or y/n in any case. Any
        /// other value moves on to the next name, and null means no name matched.
        /// </summary>
        private static bool? ReadNullableBool(JToken token, params string[] names)
        {
            foreach (var name in names)
            {
                var value = ReadToken(token, name);
                if (value == null || value.Type == JTokenType.Null)
                    continue;

                if (value.Type == JTokenType.Boolean)
                    return value.Value<bool>();

                var normalized = value.ToString().Trim().ToLowerInvariant();
                if (normalized == "1" || normalized == "true" || normalized == "yes" || normalized == "y")
                    return true;
                if (normalized == "0" || normalized == "false" || normalized == "no" || normalized == "n")
                    return false;
            }

            return null;
        }

        /// <summary>
        /// Names match if they are equal ignoring case, or equal after dropping every character
        /// that is not a letter or digit. So 'weld_length_m', 'WeldLengthM' and 'weld-length-m' all
        /// count as the same key.
        /// </summary>
        private static bool KeysEqual(string left, string right)
        {
            if (string.Equals(left, right, StringComparison.OrdinalIgnoreCase))
                return true;
            return string.Equals(NormalizeKey(left), NormalizeKey(right), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keeps only letters and digits, lower-cased; null becomes an empty string. Example:
        /// 'Blank_Area_M2' becomes 'blankaream2'.
        /// </summary>
        private static string NormalizeKey(string value)
        {
            return new string((value ?? string.Empty)
                .Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant)
                .ToArray());
        }

        /// <summary>
        /// A server message that is not blank always wins. Otherwise the trimmed, lower-cased state
        /// picks a fixed text, with a generic waiting text for unknown states.
        /// </summary>
        private static string BuildProgressMessage(string state, string message)
        {
            if (!string.IsNullOrWhiteSpace(message))
                return message;

            switch ((state ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "queued":
                    return "远端任务已入队，等待调度。";
                case "pending":
                    return "远端任务正在等待可用执行资源。";
                case "running":
                case "processing":
                    return "远端任务正在处理中。";
                case "completed":
                    return "远端任务已完成，准备下载结果。";
                case "completed_with_errors":
                    return "远端任务已完成，结果包含告警信息。";
                case "failed":
                    return "远端任务执行失败。";
                case "cancelled":
                    return "远端任务已取消。";
                default:
                    return "正在等待远端结果。";
            }
        }

        /// <summary>
        /// Exceptions from the callback are swallowed, so a throwing progress handler cannot abort
        /// the upload or the poll loop. A null message is passed as an empty string.
        /// </summary>
        private static void InvokeProgress(Action<string> progressCallback, string message)
        {
            if (progressCallback == null)
                return;

            try
            {
                progressCallback(message ?? string.Empty);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The Accept header still asks for JSON, but the body is read as raw bytes without any
        /// JSON check.
        /// </summary>
        private static byte[] DownloadResult(string apiKey, string pathOrUrl)
        {
            using (var request = BuildRequest(HttpMethod.Get, ToAbsoluteUrl(pathOrUrl), apiKey))
            using (var response = HttpClient.SendAsync(request).GetAwaiter().GetResult())
            {
                EnsureSuccess(response);
                return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            }
        }

        /// <summary>
        /// Sends an optional JSON body, then rejects, in this order: HTTP errors, blank bodies,
        /// bodies that do not look like JSON, and JSON that parses to null. Each becomes a
        /// LorlariaRemoteApiException carrying the status code.
        /// </summary>
        private static T SendJson<T>(HttpMethod method, string url, string apiKey, object payload)
        {
            using (var request = BuildRequest(method, url, apiKey))
            {
                if (payload != null)
                {
                    var json = JsonConvert.SerializeObject(payload);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using (var response = HttpClient.SendAsync(request).GetAwaiter().GetResult())
                {
                    EnsureSuccess(response);
                    var raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (string.IsNullOrWhiteSpace(raw))
                    {
                        throw new LorlariaRemoteApiException("EMPTY_RESPONSE", "服务端返回了空响应。", response.StatusCode);
                    }

                    // Catches replies such as an HTML page served with a success status before
                    // deserializing, so the message can name the cause instead of giving a bare
                    // parse error.
                    if (!LooksLikeJson(response, raw))
                    {
                        throw new LorlariaRemoteApiException(
                            "INVALID_RESPONSE",
                            BuildUnexpectedJsonMessage(raw),
                            response.StatusCode);
                    }

                    try
                    {
                        var parsed = JsonConvert.DeserializeObject<T>(raw);
                        // This exception is not a JsonException, so it passes through the catch
                        // below.
                        if (parsed == null)
                        {
                            throw new LorlariaRemoteApiException("INVALID_RESPONSE", "服务端返回了空 JSON 响应。", response.StatusCode);
                        }

                        return parsed;
                    }
                    catch (JsonException ex)
                    {
                        throw new LorlariaRemoteApiException(
                            "INVALID_RESPONSE",
                            BuildUnexpectedJsonMessage(raw, ex.Message),
                            response.StatusCode);
                    }
                }
            }
        }

        /// <summary>
        /// Every request carries the key as a Bearer token and asks for JSON.
        /// </summary>
        private static HttpRequestMessage BuildRequest(HttpMethod method, string url, string apiKey)
        {
            return new HttpRequestMessage(method, url)
            {
                Headers =
                {
                    Authorization = new AuthenticationHeaderValue("Bearer", apiKey),
                    Accept = { new MediaTypeWithQualityHeaderValue("application/json") }
                }
            };
        }

        /// <summary>
        /// Returns quietly on a success status. Otherwise it reads the body; if that parses into
        /// code and detail, those are thrown. A body that is empty or not JSON falls to the final
        /// throw, with the status name as code and the raw body or reason phrase as message.
        /// </summary>
        private static void EnsureSuccess(HttpResponseMessage response)
        {
            if (response.IsSuccessStatusCode)
                return;

            var raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            // The exception thrown inside this try is not a JsonException and so propagates; only
            // parse failures are swallowed.
            try
            {
                var parsed = JsonConvert.DeserializeObject<ErrorResponse>(raw);
                if (parsed != null)
                {
                    throw new LorlariaRemoteApiException(
                        parsed.Code ?? string.Empty,
                        string.IsNullOrWhiteSpace(parsed.Detail) ? raw : parsed.Detail,
                        response.StatusCode);
                }
            }
            catch (JsonException)
            {
            }

            throw new LorlariaRemoteApiException(
                response.StatusCode.ToString(),
                !string.IsNullOrWhiteSpace(raw) ? raw : (response.ReasonPhrase ?? "请求失败。"),
                response.StatusCode);
        }

        private static string ToAbsoluteUrl(string pathOrUrl)
        {
            if (string.IsNullOrWhiteSpace(pathOrUrl))
                return string.Empty;

            var value = pathOrUrl.Trim();
            // Leading-slash paths are checked first and resolve against the bare root, not the
            // /telrinor root.
            if (value.StartsWith("/", StringComparison.Ordinal))
                return ResolveBaseRoot().TrimEnd('/') + "/" + value.TrimStart('/');

            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
            {
                var scheme = absolute.Scheme ?? string.Empty;
                if (string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    return absolute.ToString();
                }
            }

            // Absolute URIs with other schemes also end up here and are appended to the root as
            // text.
            return ResolveBaseRoot().TrimEnd('/') + "/" + value.TrimStart('/');
        }

        /// <summary>
        /// A blank value stays blank so the caller can report RESULT_NOT_READY, and a value that is
        /// not an absolute URI is returned unchanged for ToAbsoluteUrl to resolve later. http and
        /// https URLs are kept, and any other absolute scheme is replaced by the job's
        /// '/telrinor/result/{jobId}' endpoint.
        /// </summary>
        private static string ResolveResultDownloadUrl(string jobId, string statusDownloadUrl)
        {
            var candidate = (statusDownloadUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(candidate))
                return string.Empty;

            if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri))
                return candidate;

            var scheme = uri.Scheme ?? string.Empty;
            if (string.Equals(scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                || string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                return uri.ToString();
            }

            return ResolveTelrinorRoot() + "/result/" + jobId;
        }

        /// <summary>
        /// A reply looks like JSON if its content type contains 'json', such as
        /// application/problem+json, or if its body's first non-whitespace character is '{' or '['.
        /// </summary>
        private static bool LooksLikeJson(HttpResponseMessage response, string raw)
        {
            var mediaType = response.Content.Headers.ContentType?.MediaType ?? string.Empty;
            if (mediaType.IndexOf("json", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;

            var trimmed = raw.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal)
                || trimmed.StartsWith("[", StringComparison.Ordinal);
        }

        /// <summary>
        /// A body starting with '&lt;' is reported as an HTML page, with a pointer to the /telrinor
        /// routing; anything else quotes a snippet. The parse detail, when given, is appended.
        /// </summary>
        private static string BuildUnexpectedJsonMessage(string raw, string parseDetail = null)
        {
            var trimmed = raw.TrimStart();
            var suffix = string.IsNullOrWhiteSpace(parseDetail)
                ? string.Empty
                : " 解析错误：" + parseDetail;

            if (trimmed.StartsWith("<", StringComparison.Ordinal))
            {
                return "服务端返回了 HTML 页面而不是 API JSON，请检查当前 Base URL 的 /telrinor/* 路由是否已正确转发到后端。" + suffix;
            }

            return "服务端返回了无法识别的响应：" + BuildBodySnippet(raw) + suffix;
        }

        /// <summary>
        /// Turns line breaks into spaces and cuts the text at 160 characters plus '...'. For
        /// example, a 200-character body shows its first 160 characters.
        /// </summary>
        private static string BuildBodySnippet(string raw, int maxLength = 160)
        {
            var singleLine = (raw ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (singleLine.Length <= maxLength)
                return singleLine;

            return singleLine.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Utc values pass through unchanged. Local and Unspecified values go through
        /// ToUniversalTime, which treats Unspecified as local time.
        /// </summary>
        private static DateTime? NormalizeUtc(DateTime? value)
        {
            if (!value.HasValue)
                return null;

            return value.Value.Kind == DateTimeKind.Utc ? value.Value : value.Value.ToUniversalTime();
        }

        /// <summary>
        /// Writes the Brep into a fresh in-memory 3dm model, saves it to a uniquely named temp file
        /// and returns the file's bytes. The temp file is deleted in finally, whether the write
        /// succeeded or not.
        /// </summary>
        private static byte[] SerializeWorkpiece(Brep brep)
        {
            using var tempDoc = new File3dm();
            tempDoc.Objects.AddBrep(brep, new ObjectAttributes());

            // The GUID in 'N' format makes the name unique, so concurrent runs never share a file.
            var tempPath = Path.Combine(Path.GetTempPath(), "modelingcommands-lorlaria-remote-" + Guid.NewGuid().ToString("N") + ".3dm");
            try
            {
                if (!tempDoc.Write(tempPath, 8))
                {
                    throw new LorlariaRemoteApiException("SERIALIZE_FAILED", "无法序列化待上传的工件。");
                }

                return File.ReadAllBytes(tempPath);
            }
            finally
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
        }

        private static string ComputeSha256Hex(byte[] content)
        {
            using (var sha256 = SHA256.Create())
            {
                return ConvertToHex(sha256.ComputeHash(content));
            }
        }

        /// <summary>
        /// Bitwise CRC-32 in reflected form: it starts from all ones, processes each byte low bit
        /// first and inverts the result. The value is returned as 8 lowercase hex digits; empty
        /// input gives '00000000'.
        /// </summary>
        private static string Crc32Hex(byte[] content)
        {
            uint crc = 0xFFFFFFFF;
            foreach (var value in content)
            {
                crc ^= value;
                for (int i = 0; i < 8; i++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }

            crc ^= 0xFFFFFFFF;
            return crc.ToString("x8");
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte, so a 32-byte SHA-256 digest becomes a
        /// 64-character string.
        /// </summary>
        private static string ConvertToHex(IEnumerable<byte> bytes)
        {
            var builder = new StringBuilder();
            foreach (var value in bytes)
            {
                builder.Append(value.ToString("x2"));
            }
            return builder.ToString();
        }

        /// <summary>
        /// These request and reply classes map onto the service's snake_case JSON through their
        /// JsonProperty names. Empty-string defaults only apply when a reply omits a field.
        /// </summary>
        private sealed class UploadInitRequest
        {
            [JsonProperty("file_name")]
            public string FileName { get; set; } = string.Empty;

            [JsonProperty("file_size")]
            public long FileSize { get; set; }

            [JsonProperty("file_sha256")]
            public string FileSha256 { get; set; } = string.Empty;

            [JsonProperty("chunk_size")]
            public int ChunkSize { get; set; }
        }

        private sealed class UploadInitResponse
        {
            [JsonProperty("upload_id")]
            public string UploadId { get; set; } = string.Empty;

            [JsonProperty("total_chunks")]
            public int TotalChunks { get; set; }

            /// <summary>
            /// If the init reply omits chunk_size, UploadChunks uses this 8 MiB default.
            /// </summary>
            [JsonProperty("chunk_size")]
            public int ChunkSize { get; set; } = 8 * 1024 * 1024;
        }

        private sealed class UploadCompleteRequest
        {
            [JsonProperty("total_chunks")]
            public int TotalChunks { get; set; }

            [JsonProperty("file_sha256")]
            public string FileSha256 { get; set; } = string.Empty;
        }

        private sealed class UploadCompleteResponse
        {
            [JsonProperty("file_token")]
            public string FileToken { get; set; } = string.Empty;
        }

        private sealed class SubmitRequest
        {
            [JsonProperty("file_token")]
            public string FileToken { get; set; } = string.Empty;

            [JsonProperty("workpiece_label")]
            public string WorkpieceLabel { get; set; } = string.Empty;

            [JsonProperty("model")]
            public string Model { get; set; } = string.Empty;

            [JsonProperty("thickness")]
            public double Thickness { get; set; }

            [JsonProperty("fold_height_min")]
            public double FoldHeightMin { get; set; }

            [JsonProperty("fold_height_max")]
            public double FoldHeightMax { get; set; }

            [JsonProperty("min_arc_sagitta")]
            public double MinArcSagitta { get; set; }

            /// <summary>
            /// Nullable so that an excluded minimum arc length is sent as JSON null.
            /// </summary>
            [JsonProperty("min_arc_length")]
            public double? MinArcLength { get; set; }

            [JsonProperty("return_file")]
            public bool ReturnFile { get; set; }

            [JsonProperty("return_status")]
            public bool ReturnStatus { get; set; }

            [JsonProperty("return_error")]
            public bool ReturnError { get; set; }
        }

        private sealed class SubmitResponse
        {
            [JsonProperty("job_id")]
            public string JobId { get; set; } = string.Empty;
        }

        /// <summary>
        /// Poll reply. The timestamps may be absent, and billing is null when the reply omits it.
        /// </summary>
        private sealed class StatusResponse
        {
            [JsonProperty("status")]
            public string Status { get; set; } = string.Empty;

            [JsonProperty("message")]
            public string Message { get; set; } = string.Empty;

            [JsonProperty("download_url")]
            public string DownloadUrl { get; set; } = string.Empty;

            [JsonProperty("result_json_url")]
            public string ResultJsonUrl { get; set; } = string.Empty;

            [JsonProperty("started_at")]
            public DateTime? StartedAt { get; set; }

            [JsonProperty("finished_at")]
            public DateTime? FinishedAt { get; set; }

            [JsonProperty("billing")]
            public BillingDto Billing { get; set; }

        }

        /// <summary>
        /// Billing details, used for the settling check, for failure codes and for the final
        /// summary.
        /// </summary>
        private sealed class BillingDto
        {
            [JsonProperty("currency")]
            public string Currency { get; set; } = string.Empty;

            [JsonProperty("metered_area")]
            public double? MeteredArea { get; set; }

            [JsonProperty("metered_area_text")]
            public string MeteredAreaText { get; set; } = string.Empty;

            [JsonProperty("actual_cost_usd")]
            public double? ActualCostUsd { get; set; }

            [JsonProperty("actual_cost_text")]
            public string ActualCostText { get; set; } = string.Empty;

            [JsonProperty("status")]
            public string Status { get; set; } = string.Empty;

            [JsonProperty("message")]
            public string Message { get; set; } = string.Empty;

            /// <summary>
            /// Copies every field, turning null strings into empty ones and keeping nullable
            /// numbers as they are.
            /// </summary>
            public LorlariaRemoteBillingSummary ToSummary()
            {
                return new LorlariaRemoteBillingSummary
                {
                    Currency = Currency ?? string.Empty,
                    MeteredArea = MeteredArea,
                    MeteredAreaText = MeteredAreaText ?? string.Empty,
                    ActualCostUsd = ActualCostUsd,
                    ActualCostText = ActualCostText ?? string.Empty,
                    Status = Status ?? string.Empty,
                    Message = Message ?? string.Empty
                };
            }
        }

        /// <summary>
        /// ValidateApiKey only checks that at least one entry is present; the ids are never read.
        /// </summary>
        private sealed class ModelListResponse
        {
            [JsonProperty("data")]
            public List<ModelDto> Data { get; set; } = new List<ModelDto>();
        }

        private sealed class ModelDto
        {
            [JsonProperty("id")]
            public string Id { get; set; } = string.Empty;
        }

        /// <summary>
        /// Error body read by EnsureSuccess; if detail is blank, the raw body becomes the message.
        /// </summary>
        private sealed class ErrorResponse
        {
            [JsonProperty("code")]
            public string Code { get; set; } = string.Empty;

            [JsonProperty("detail")]
            public string Detail { get; set; } = string.Empty;
        }
    }
}
