/*
 * Runs one remote batch per Rhino document: Run selects workpieces, prompts for parameters, groups
 * them into upload items and registers the document's runtime serial under a lock before starting
 * a LorlariaRemoteBatchRunner. The runner shows a progress dialog and continues on a thread-pool
 * task. Every document or dialog access is sent back to the Rhino UI thread through the queue
 * helpers. Each item's outcome is appended to the history store, and imported results are revealed
 * and laid out left to right along X. The serial is released through the onCompleted callback, or
 * directly if building or starting the runner throws, so the document can start another batch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;

namespace ModelingCommands;

internal static partial class LorlariaRemoteCommandRunner
{
    /// <summary>
    /// Gap in model units added after the right edge of each imported result to get the X where the
    /// next result starts.
    /// </summary>
    private const double LayoutSpacing = 50.0;
    /// <summary>
    /// Guards ActiveDocumentSerialNumbers, which is read and changed both in Run and in
    /// OnRunnerCompleted.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Runtime serials of documents that have a batch in flight; Run refuses a second batch while a
    /// serial is present here.
    /// </summary>
    private static readonly HashSet<uint> ActiveDocumentSerialNumbers = new();

    private sealed partial class LorlariaRemoteBatchRunner
    {
        /// <summary>
        /// Compared by exact ordinal text in IsDocumentUnavailable, so changing this string changes
        /// which exceptions are recognised as a closed document.
        /// </summary>
        private const string DocumentUnavailableMessage = "目标文档已关闭，无法导入远端结果。";

        private readonly uint docSerial;
        private readonly LorlariaRemoteFlavor flavor;
        private readonly string apiKey;
        private readonly LorlariaRemoteParameters parameters;
        private readonly IReadOnlyList<LorlariaRemoteWorkpieceItem> items;
        private readonly DateTime orderTimeUtc;
        private readonly Action<uint> onCompleted;
        private readonly LorlariaRemoteProgressDialog progressDialog;
        /// <summary>
        /// X coordinate where the next imported result is placed; it is passed to and replaced by
        /// the value ImportResultIntoDocument returns.
        /// </summary>
        private double nextCursorX;

        internal LorlariaRemoteBatchRunner(
            uint docSerial,
            LorlariaRemoteFlavor flavor,
            string apiKey,
            LorlariaRemoteParameters parameters,
            IReadOnlyList<LorlariaRemoteWorkpieceItem> items,
            DateTime orderTimeUtc,
            Action<uint> onCompleted)
        {
            this.docSerial = docSerial;
            this.flavor = flavor ?? throw new ArgumentNullException(nameof(flavor));
            this.apiKey = apiKey ?? string.Empty;
            this.parameters = parameters ?? throw new ArgumentNullException(nameof(parameters));
            this.items = items ?? throw new ArgumentNullException(nameof(items));
            // A default DateTime means no order time was given, so the current UTC time is used;
            // any other value is converted to UTC for the history records.
            this.orderTimeUtc = orderTimeUtc == default(DateTime) ? DateTime.UtcNow : orderTimeUtc.ToUniversalTime();
            this.onCompleted = onCompleted ?? throw new ArgumentNullException(nameof(onCompleted));
            progressDialog = new LorlariaRemoteProgressDialog(flavor, items);
        }

        /// <summary>
        /// Shows and fills the dialog, then pumps one UI iteration so it paints before work starts;
        /// RunAsync then runs on the thread pool and Start returns at once.
        /// </summary>
        internal void Start()
        {
            progressDialog.ShowForDoc();
            progressDialog.RefreshAll(items);
            ForceUiRefresh();
            WriteCommandSummary($"{flavor.CommandName}: 已启动远端批次，原始 {GetOriginalInstanceCount()} 件，上传 {items.Count} 件。");
            _ = Task.Run(RunAsync);
        }

        /// <summary>
        /// Progress arrives from the worker thread, so the update is queued to the UI thread.
        /// Messages that land after the item has left Solving are dropped so they cannot overwrite
        /// a final status.
        /// </summary>
        private void ReportSolveProgress(LorlariaRemoteWorkpieceItem item, string message)
        {
            _ = TryQueueOnUiThread(() =>
            {
                if (item is null || item.Status != LorlariaRemoteBatchItemStatus.Solving)
                {
                    return;
                }

                item.UpdateSolveMessage(message);
                progressDialog.RefreshItem(item, items);
            });
        }

        /// <summary>
        /// Only items still Queued are canceled, each with its own history record; items already
        /// solving or finished keep their state. A blank reason falls back to a generic canceled
        /// text.
        /// </summary>
        private Task CancelQueuedItemsAsync(string reason)
        {
            string safeReason = string.IsNullOrWhiteSpace(reason) ? "已取消。" : reason;
            return InvokeOnUiThreadAsync(() =>
            {
                foreach (LorlariaRemoteWorkpieceItem item in items)
                {
                    if (item.Status == LorlariaRemoteBatchItemStatus.Queued)
                    {
                        item.MarkCanceled(safeReason);
                        AppendHistoryRecord(item);
                    }
                }

                progressDialog.RefreshAll(items);
            });
        }

        /// <summary>
        /// Builds one history record from the item, optionally enriched with the remote execution
        /// result; items canceled before running have no result, so billing and manufacturing
        /// fields stay null.
        /// </summary>
        private void AppendHistoryRecord(LorlariaRemoteWorkpieceItem item, LorlariaRemoteExecutionResult? executionResult = null)
        {
            if (item is null)
            {
                return;
            }

            LorlariaRemoteBillingSummary? billing = executionResult?.Billing;
            LorlariaRemoteManufacturingStats? manufacturingStats = executionResult?.ManufacturingStats;
            // Start time prefers the remote result's value, while completion time prefers the
            // item's local finish time; each falls back to the other source.
            DateTime? startedAtUtc = executionResult?.StartedAtUtc ?? item.StartedAtUtc;
            DateTime? completedAtUtc = item.FinishedAtUtcValue ?? executionResult?.FinishedAtUtc;
            double? durationSeconds = null;
            if (startedAtUtc.HasValue && completedAtUtc.HasValue)
            {
                TimeSpan duration = completedAtUtc.Value - startedAtUtc.Value;
                // A negative span is clamped to zero, e.g. start 10:00:05 and finish 10:00:02
                // gives 0.0 seconds instead of -3.
                durationSeconds = duration < TimeSpan.Zero ? 0.0 : duration.TotalSeconds;
            }

            AeaExpandHistoryStore.Append(new AeaExpandHistoryRecord
            {
                FileName = ResolveHistoryFileName(),
                ModelNumber = ResolveHistoryModelNumber(item),
                OrderTimeUtc = orderTimeUtc,
                StartTimeUtc = startedAtUtc,
                CompletedTimeUtc = completedAtUtc,
                DurationSeconds = durationSeconds,
                AreaSquareMeters = billing?.MeteredArea,
                AreaText = billing?.MeteredAreaText ?? string.Empty,
                WeldLengthMeters = manufacturingStats?.WeldLengthMeters,
                BendKnifeCount = manufacturingStats?.BendKnifeCount,
                GrooveCount = manufacturingStats?.GrooveCount,
                GrooveLengthMeters = manufacturingStats?.GrooveLengthMeters,
                HasArcBoard = manufacturingStats?.HasArcBoard,
                BlankLengthMeters = manufacturingStats?.BlankLengthMeters,
                BlankWidthMeters = manufacturingStats?.BlankWidthMeters,
                BlankAreaSquareMeters = manufacturingStats?.BlankAreaSquareMeters,
                UsableAreaSquareMeters = manufacturingStats?.UsableAreaSquareMeters,
                PricingAreaSquareMeters = manufacturingStats?.PricingAreaSquareMeters,
                CostUsd = billing?.ActualCostUsd,
                CostText = billing?.ActualCostText ?? string.Empty,
                Currency = string.IsNullOrWhiteSpace(billing?.Currency) ? "USD" : billing!.Currency,
                Status = BuildHistoryStatus(item),
                BillingStatus = billing?.Status ?? string.Empty,
                JobId = executionResult?.JobId ?? string.Empty,
                BatchWorkpieceId = item.StableWorkpieceId,
                OriginalInstanceCount = item.OriginalInstanceCount,
                Message = string.IsNullOrWhiteSpace(item.FailureMessage)
                    ? item.StatusMessage
                    : item.FailureMessage
            });
        }

        /// <summary>
        /// Prefers the file name from the document path, then the document name, then a placeholder
        /// when the document is gone or has neither.
        /// </summary>
        private string ResolveHistoryFileName()
        {
            var document = RhinoDoc.FromRuntimeSerialNumber(docSerial);
            if (document is null)
            {
                return "未保存文档";
            }

            string path = document.Path ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(path))
            {
                string fileName = Path.GetFileName(path.Trim());
                if (!string.IsNullOrWhiteSpace(fileName))
                {
                    return fileName;
                }
            }

            string name = document.Name ?? string.Empty;
            return string.IsNullOrWhiteSpace(name) ? "未保存文档" : name.Trim();
        }

        /// <summary>
        /// Uses the workpiece's raw number when present, otherwise the item's representative label,
        /// otherwise a placeholder meaning unnumbered.
        /// </summary>
        private static string ResolveHistoryModelNumber(LorlariaRemoteWorkpieceItem item)
        {
            string rawNumber = item?.SelectedWorkpiece?.RawNumber ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(rawNumber))
            {
                return rawNumber.Trim();
            }

            string label = item?.RepresentativeLabel ?? string.Empty;
            return string.IsNullOrWhiteSpace(label) ? "未编号" : label.Trim();
        }

        private static string BuildHistoryStatus(LorlariaRemoteWorkpieceItem item)
        {
            if (item is null)
            {
                return string.Empty;
            }

            // Known states map to fixed history labels; any other enum value is written by its
            // name.
            return item.Status switch
            {
                LorlariaRemoteBatchItemStatus.Completed => "已完成",
                LorlariaRemoteBatchItemStatus.Failed => "失败",
                LorlariaRemoteBatchItemStatus.Canceled => "已取消",
                LorlariaRemoteBatchItemStatus.Importing => "导入中",
                LorlariaRemoteBatchItemStatus.Solving => "远端处理中",
                LorlariaRemoteBatchItemStatus.Queued => "排队中",
                _ => item.Status.ToString()
            };
        }

        /// <summary>
        /// Resolves the document on the UI thread. If it is gone, remaining queued items are
        /// canceled and logged, and false tells the caller to stop. If the UI thread cannot be
        /// reached, the awaited task faults instead.
        /// </summary>
        private async Task<bool> EnsureDocumentAvailableAsync()
        {
            var document = await InvokeOnUiThreadAsync(() => TryResolveDocument(docSerial));
            if (document is not null)
            {
                return true;
            }

            await CancelQueuedItemsAsync("目标文档已关闭，剩余工件已取消。");
            WriteCommandSummary($"{flavor.CommandName}: 目标文档已关闭，批次停止。");
            return false;
        }

        private string BuildCompletionSummary(string endState)
        {
            // Only the three terminal states are counted, so items still queued, solving or
            // importing appear in none of these totals.
            int completed = items.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Completed);
            int failed = items.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Failed);
            int canceled = items.Count(x => x.Status == LorlariaRemoteBatchItemStatus.Canceled);
            return $"{flavor.CommandName}: 批次{endState}。原始 {GetOriginalInstanceCount()} 件，上传 {items.Count} 件。完成 {completed}，失败 {failed}，取消 {canceled}。";
        }

        private int GetOriginalInstanceCount()
        {
            // Sums the selected instances behind each upload item, e.g. items covering 2, 1 and 4
            // instances give 7; null items count as zero.
            return items.Sum(x => x?.OriginalInstanceCount ?? 0);
        }

        private static void WriteCommandSummary(string message)
        {
            string safeMessage = message ?? string.Empty;
            _ = TryQueueOnUiThread(() => RhinoApp.WriteLine("{0}", safeMessage));
        }

        /// <summary>
        /// Posts the action to the Rhino UI thread without waiting. Any exception from posting is
        /// swallowed and reported as false.
        /// </summary>
        private static bool TryQueueOnUiThread(Action action)
        {
            if (action is null)
            {
                return false;
            }

            try
            {
                RhinoApp.InvokeOnUiThread(action);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Turns a UI-thread action into an awaitable task. Exceptions thrown by the action surface
        /// when the task is awaited, and a failed post faults the task immediately.
        /// </summary>
        private static Task InvokeOnUiThreadAsync(Action action)
        {
            TaskCompletionSource<bool> tcs = new();
            bool queued = TryQueueOnUiThread(() =>
            {
                try
                {
                    action();
                    tcs.TrySetResult(true);
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            if (!queued)
            {
                tcs.TrySetException(new InvalidOperationException("无法切换到 Rhino UI 线程。"));
            }

            return tcs.Task;
        }

        /// <summary>
        /// Same bridge as above, but returns the function's value through the task.
        /// </summary>
        private static Task<T> InvokeOnUiThreadAsync<T>(Func<T> func)
        {
            TaskCompletionSource<T> tcs = new();
            bool queued = TryQueueOnUiThread(() =>
            {
                try
                {
                    tcs.TrySetResult(func());
                }
                catch (Exception ex)
                {
                    tcs.TrySetException(ex);
                }
            });

            if (!queued)
            {
                tcs.TrySetException(new InvalidOperationException("无法切换到 Rhino UI 线程。"));
            }

            return tcs.Task;
        }
        private static void ForceUiRefresh()
        {
            // Runs one Eto message-loop iteration so pending UI work, such as a newly shown
            // dialog, is processed now.
            Application.Instance?.RunIteration();
        }

        /// <summary>
        /// Returns null both for an unknown serial and when the lookup throws, so callers only need
        /// a null check.
        /// </summary>
        private static RhinoDoc? TryResolveDocument(uint runtimeSerialNumber)
        {
            try
            {
                return RhinoDoc.FromRuntimeSerialNumber(runtimeSerialNumber);
            }
            catch
            {
                return null;
            }
        }

        private static bool IsDocumentUnavailable(Exception ex)
        {
            return ex is InvalidOperationException invalidOperationException
                && string.Equals(invalidOperationException.Message, DocumentUnavailableMessage, StringComparison.Ordinal);
        }

        /// <summary>
        /// Lets the dialog show the final state, then redraws the views if the document is still
        /// open.
        /// </summary>
        private void OnBatchCompleted()
        {
            progressDialog.MarkBatchCompleted(items);
            TryResolveDocument(docSerial)?.Views.Redraw();
        }

        private void OnBatchFailed()
        {
            progressDialog.MarkBatchFailed(items);
        }
    }

    internal static Result Run(RhinoDoc doc, LorlariaRemoteFlavor flavor)
    {
        // A blank key after the settings prompt cancels the command before any selection happens.
        string apiKey = LorlariaRemoteSettings.EnsureApiKey(flavor) ?? string.Empty;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return Result.Cancel;
        }

        Result selectResult = LorlariaRemoteSelection.GetWorkpieces(doc, out var rawWorkpieces);
        if (selectResult != Result.Success)
        {
            return selectResult;
        }

        // Sorting by selection order makes the first element the one the user picked first; it
        // seeds the parameter prompt and fixes group and ID order downstream.
        rawWorkpieces = rawWorkpieces.OrderBy(x => x.SourceSelectionIndex).ToList();
        if (rawWorkpieces.Count == 0)
        {
            return Result.Nothing;
        }

        if (!LorlariaRemoteParameterPrompt.TryGetParameters(doc, rawWorkpieces[0], flavor, out var parameters))
        {
            return Result.Cancel;
        }

        // Parameters are applied to every selected workpiece before grouping, so all groups see
        // the same settings.
        LorlariaRemoteSelection.ApplyParameters(doc, rawWorkpieces, parameters);

        IReadOnlyList<LorlariaRemoteUploadPlanGroup> uploadPlanGroups = BuildUploadPlan(rawWorkpieces);
        uint docSerial = doc.RuntimeSerialNumber;
        // The check and the add happen under one lock, so two concurrent runs on the same document
        // cannot both pass.
        lock (SyncRoot)
        {
            if (ActiveDocumentSerialNumbers.Contains(docSerial))
            {
                RhinoApp.WriteLine("{0}: 当前文档已有一个远端批次正在执行，请等待它结束后再启动新的批次。", flavor.CommandName);
                return Result.Failure;
            }

            ActiveDocumentSerialNumbers.Add(docSerial);
        }

        try
        {
            IReadOnlyList<LorlariaRemoteWorkpieceItem> items = BuildBatchItems(uploadPlanGroups);
            // OnRunnerCompleted is the runner's release hook; on this success path the serial
            // stays registered until the runner calls it.
            LorlariaRemoteBatchRunner runner = new(docSerial, flavor, apiKey, parameters, items, DateTime.UtcNow, OnRunnerCompleted);
            runner.Start();
            return Result.Success;
        }
        catch
        {
            // If building or starting the runner throws, the serial is released here before
            // rethrowing; otherwise the document would refuse every later batch.
            OnRunnerCompleted(docSerial);
            throw;
        }
    }

    internal static IReadOnlyList<LorlariaRemoteUploadPlanGroup> BuildUploadPlanForTesting(IReadOnlyList<LorlariaSelectedWorkpiece> rawWorkpieces)
    {
        return BuildUploadPlan(rawWorkpieces);
    }

    internal static IReadOnlyList<LorlariaRemoteWorkpieceItem> BuildBatchItemsForTesting(IReadOnlyList<LorlariaRemoteUploadPlanGroup> uploadPlanGroups)
    {
        return BuildBatchItems(uploadPlanGroups);
    }

    /// <summary>
    /// Runs the given delegate over items in order, skipping null and canceled entries, without any
    /// UI or remote work.
    /// </summary>
    internal static void ExecuteBatchItemsForTesting(IReadOnlyList<LorlariaRemoteWorkpieceItem> items, Action<LorlariaRemoteWorkpieceItem> executeItem)
    {
        if (executeItem is null)
        {
            throw new ArgumentNullException(nameof(executeItem));
        }

        foreach (LorlariaRemoteWorkpieceItem item in items ?? Array.Empty<LorlariaRemoteWorkpieceItem>())
        {
            if (item is null || item.IsCanceled)
            {
                continue;
            }

            executeItem(item);
        }
    }

    /// <summary>
    /// Workpieces sharing a normalized raw number, compared case-insensitively, are merged into one
    /// group whose representative is the first seen. Blank numbers always get their own group.
    /// Example: A1(0), blank(1), a1(2), B2(3) gives [A1,a1], [blank], [B2].
    /// </summary>
    private static IReadOnlyList<LorlariaRemoteUploadPlanGroup> BuildUploadPlan(IReadOnlyList<LorlariaSelectedWorkpiece> rawWorkpieces)
    {
        List<LorlariaRemoteUploadPlanGroup> groups = new();
        Dictionary<string, LorlariaRemoteUploadPlanGroup> groupByRawNumber = new(StringComparer.OrdinalIgnoreCase);

        foreach (LorlariaSelectedWorkpiece workpiece in rawWorkpieces ?? Array.Empty<LorlariaSelectedWorkpiece>())
        {
            if (workpiece is null)
            {
                continue;
            }

            if (string.IsNullOrWhiteSpace(workpiece.NormalizedRawNumber))
            {
                groups.Add(new LorlariaRemoteUploadPlanGroup(workpiece, new[] { workpiece }));
                continue;
            }

            if (!groupByRawNumber.TryGetValue(workpiece.NormalizedRawNumber, out LorlariaRemoteUploadPlanGroup? group) || group is null)
            {
                group = new LorlariaRemoteUploadPlanGroup(workpiece, new[] { workpiece });
                groupByRawNumber[workpiece.NormalizedRawNumber] = group;
                groups.Add(group);
            }
            else
            {
                group.AddSourceWorkpiece(workpiece);
            }
        }

        // Groups are ordered by their representative's selection index, i.e. by where each group
        // first appeared.
        return groups
            .OrderBy(x => x.RepresentativeWorkpiece.SourceSelectionIndex)
            .ToList();
    }

    private static IReadOnlyList<LorlariaRemoteWorkpieceItem> BuildBatchItems(IReadOnlyList<LorlariaRemoteUploadPlanGroup> uploadPlanGroups)
    {
        IReadOnlyList<LorlariaRemoteUploadPlanGroup> safeGroups = uploadPlanGroups ?? Array.Empty<LorlariaRemoteUploadPlanGroup>();
        List<LorlariaRemoteWorkpieceItem> items = new(safeGroups.Count);
        for (int index = 0; index < safeGroups.Count; index++)
        {
            // IDs are one-based and zero-padded to three digits, e.g. index 0 gives WP_001; from
            // the thousandth item the ID simply grows to four digits.
            string stableId = $"WP_{index + 1:D3}";
            items.Add(new LorlariaRemoteWorkpieceItem(index + 1, stableId, safeGroups[index]));
        }

        return items;
    }

    /// <summary>
    /// Removing an absent serial does nothing, so a repeated call is harmless.
    /// </summary>
    private static void OnRunnerCompleted(uint docSerial)
    {
        lock (SyncRoot)
        {
            ActiveDocumentSerialNumbers.Remove(docSerial);
        }
    }

    /// <summary>
    /// Writes the result bytes to a uniquely named temp .3dm, imports it, and finds new objects by
    /// comparing object IDs before and after. It then reveals them and shifts them along X so their
    /// left edge sits at nextCursorX, returning the next cursor. The temp file is deleted even when
    /// import fails.
    /// </summary>
    private static double ImportResultIntoDocument(RhinoDoc doc, byte[] resultBytes, double nextCursorX)
    {
        string tempPath = Path.Combine(Path.GetTempPath(), $"modelingcommands-lorlaria-remote-result-{Guid.NewGuid():N}.3dm");
        try
        {
            // The ID snapshot must be taken before Import; it is the only way to tell imported
            // objects apart from existing ones.
            HashSet<Guid> beforeIds = CaptureObjectIds(doc);
            File.WriteAllBytes(tempPath, resultBytes);
            using File3dm? file = File3dm.Read(tempPath);
            if (!doc.Import(tempPath))
            {
                throw new InvalidOperationException("导入远端结果失败。");
            }

            List<Guid> importedIds = CaptureImportedObjectIds(doc, beforeIds);
            RevealImportedContent(doc, importedIds);
            // No new IDs are found after retries. An unreadable or empty result file is an error;
            // otherwise the cursor advances past the file's own bounds without moving anything.
            if (importedIds.Count == 0)
            {
                int resultObjectCount = file?.Objects.Count ?? -1;
                if (resultObjectCount <= 0)
                {
                    throw new InvalidOperationException("远端结果文件不含任何对象。");
                }

                RhinoApp.WriteLine("LORLARIA Remote: 导入已完成，但未检测到新增 GUID。结果文件对象数={0}。可能发生了对象替换或 Rhino 延迟导入。", resultObjectCount);
                BoundingBox fallbackBounds = file is null ? BoundingBox.Empty : ComputeBoundingBox(file);
                return fallbackBounds.IsValid ? fallbackBounds.Max.X + LayoutSpacing : nextCursorX;
            }

            BoundingBox importedBounds = ComputeBoundingBox(doc, importedIds);
            if (!importedBounds.IsValid)
            {
                return nextCursorX;
            }

            // Example: cursor 100 and imported bounds X 20..80 give deltaX 80; the objects move to
            // 100..160 and the method returns 210.
            double deltaX = nextCursorX - importedBounds.Min.X;
            if (Math.Abs(deltaX) > RhinoMath.ZeroTolerance)
            {
                Transform move = Transform.Translation(deltaX, 0.0, 0.0);
                foreach (Guid id in importedIds)
                {
                    doc.Objects.Transform(id, move, true);
                }

                importedBounds.Transform(move);
            }

            return importedBounds.Max.X + LayoutSpacing;
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    /// <summary>
    /// Import can finish asynchronously, so pending work is processed and IDs are diffed up to
    /// eight times, sleeping 50 ms between tries, about 350 ms at most; an empty list means nothing
    /// new appeared.
    /// </summary>
    private static List<Guid> CaptureImportedObjectIds(RhinoDoc doc, HashSet<Guid> beforeIds)
    {
        List<Guid> importedIds = new();
        for (int attempt = 0; attempt < 8; attempt++)
        {
            RhinoApp.Wait();
            doc.Views.Redraw();

            HashSet<Guid> afterIds = CaptureObjectIds(doc);
            importedIds = afterIds
                .Where(id => !beforeIds.Contains(id))
                .ToList();

            if (importedIds.Count > 0)
            {
                break;
            }

            Thread.Sleep(50);
        }

        return importedIds;
    }

    /// <summary>
    /// Deleted objects are excluded so IDs still held in the table are not mistaken for live
    /// content.
    /// </summary>
    private static HashSet<Guid> CaptureObjectIds(RhinoDoc doc)
    {
        return doc.Objects
            .GetObjectList(ObjectType.AnyObject)
            .Where(obj => obj is not null && !obj.IsDeleted)
            .Select(obj => obj.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Imported objects that are hidden or locked are set back to normal mode. Each distinct layer
    /// they use, with all its parents, is then made visible so the result is not hidden by layer
    /// state.
    /// </summary>
    private static void RevealImportedContent(RhinoDoc doc, IEnumerable<Guid> objectIds)
    {
        if (doc is null || objectIds is null)
        {
            return;
        }

        HashSet<int> layerIndices = new();
        foreach (Guid objectId in objectIds)
        {
            RhinoObject? rhinoObject = doc.Objects.FindId(objectId);
            if (rhinoObject is null || rhinoObject.IsDeleted || rhinoObject.Attributes is null)
            {
                continue;
            }

            layerIndices.Add(rhinoObject.Attributes.LayerIndex);
            if (rhinoObject.Attributes.Mode != ObjectMode.Normal)
            {
                ObjectAttributes updatedAttributes = rhinoObject.Attributes.Duplicate();
                updatedAttributes.Mode = ObjectMode.Normal;
                doc.Objects.ModifyAttributes(objectId, updatedAttributes, true);
            }
        }

        foreach (int layerIndex in layerIndices)
        {
            EnsureLayerAndParentsVisible(doc, layerIndex);
        }
    }

    /// <summary>
    /// Walks from the layer up through its parents, turning each hidden one on. The walk stops at
    /// an out-of-range index, a null layer, or a parent ID that Find cannot resolve, which returns
    /// -1.
    /// </summary>
    private static void EnsureLayerAndParentsVisible(RhinoDoc doc, int layerIndex)
    {
        int currentIndex = layerIndex;
        while (currentIndex >= 0 && currentIndex < doc.Layers.Count)
        {
            Layer layer = doc.Layers[currentIndex];
            if (layer is null)
            {
                break;
            }

            if (!layer.IsVisible)
            {
                layer.IsVisible = true;
                doc.Layers.Modify(layer, currentIndex, true);
            }

            currentIndex = layer.ParentLayerId == Guid.Empty
                ? -1
                : doc.Layers.Find(layer.ParentLayerId, true, -1);
        }
    }

    /// <summary>
    /// Unions accurate bounding boxes of the objects still found in the document, skipping missing
    /// geometry and invalid boxes; with none left it returns an empty, invalid box.
    /// </summary>
    private static BoundingBox ComputeBoundingBox(RhinoDoc doc, IEnumerable<Guid> objectIds)
    {
        BoundingBox result = BoundingBox.Empty;
        bool initialized = false;
        foreach (Guid id in objectIds)
        {
            GeometryBase? geometry = doc.Objects.FindId(id)?.Geometry;
            if (geometry is null)
            {
                continue;
            }

            BoundingBox bbox = geometry.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                continue;
            }

            result = initialized ? BoundingBox.Union(result, bbox) : bbox;
            initialized = true;
        }

        return initialized ? result : BoundingBox.Empty;
    }

    /// <summary>
    /// Same union over the objects read from the result file; it is used when imported objects
    /// cannot be identified in the document.
    /// </summary>
    private static BoundingBox ComputeBoundingBox(File3dm? file)
    {
        if (file is null)
        {
            return BoundingBox.Empty;
        }

        BoundingBox result = BoundingBox.Empty;
        bool initialized = false;
        foreach (File3dmObject? fileObject in file.Objects)
        {
            GeometryBase? geometry = fileObject?.Geometry;
            if (geometry is null)
            {
                continue;
            }

            BoundingBox bbox = geometry.GetBoundingBox(true);
            if (!bbox.IsValid)
            {
                continue;
            }

            result = initialized ? BoundingBox.Union(result, bbox) : bbox;
            initialized = true;
        }

        return initialized ? result : BoundingBox.Empty;
    }
}
