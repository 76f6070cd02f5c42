/*
 * Processes a queued batch of workpieces one at a time. Each queued item is sent to the remote
 * solver, and its result bytes are imported into the target Rhino document. Between these steps
 * the item's status, history record and progress row are updated. The nextCursorX field carries
 * the layout position across iterations, so each import is placed to the right of the previous
 * one. A stop request, a billing stop or an unavailable document ends the loop and cancels the
 * remaining queued items, while a solve or import error only fails that item. The onCompleted
 * callback runs in the finally block, with the document serial.
 */
using System;
using System.Threading.Tasks;
using Rhino;
using Rhino.Geometry;

namespace ModelingCommands;

internal static partial class LorlariaRemoteCommandRunner
{
    private sealed partial class LorlariaRemoteBatchRunner
    {
        // 逐个执行排队的工件：远端求解在后台线程，导入、历史记录与进度刷新在 Rhino UI 线程。
        private async Task RunAsync()
        {
            // endState is the label passed to BuildCompletionSummary. It keeps the completed text
            // unless one of the stop paths below replaces it.
            string endState = "已完成";
            // Only the billing stop and the document-unavailable paths set this flag, and it
            // selects OnBatchFailed over OnBatchCompleted. A user stop request changes endState
            // but still ends through OnBatchCompleted.
            bool stoppedAbnormally = false;
            try
            {
                await InvokeOnUiThreadAsync(() =>
                {
                    var document = TryResolveDocument(docSerial);
                    BoundingBox existing = document is null ? BoundingBox.Empty : ComputeBoundingBox(document, CaptureObjectIds(document));
                    // Placement starts past the right edge of the objects already in the document,
                    // plus LayoutSpacing. For example, an existing Max.X of 500 gives 500 +
                    // LayoutSpacing. A missing document gives BoundingBox.Empty, which is invalid,
                    // so placement starts at x = 0.
                    nextCursorX = existing.IsValid ? existing.Max.X + LayoutSpacing : 0.0;
                });

                foreach (LorlariaRemoteWorkpieceItem item in items)
                {
                    // Cancellation is checked only between items, so an item that is already
                    // solving or importing runs to its end before the stop takes effect.
                    if (progressDialog.CancelRequested)
                    {
                        await CancelQueuedItemsAsync("已收到停止请求，等待中的工件不会再发起远端求解。");
                        endState = "已停止";
                        break;
                    }

                    // Items that are no longer Queued, for example ones removed from the queue,
                    // are skipped without ending the batch.
                    if (item.Status != LorlariaRemoteBatchItemStatus.Queued)
                    {
                        continue;
                    }

                    // The document is checked before each upload, so no remote solve starts for a
                    // document that has gone away.
                    if (!await EnsureDocumentAvailableAsync())
                    {
                        endState = "已停止";
                        stoppedAbnormally = true;
                        break;
                    }

                    await InvokeOnUiThreadAsync(() =>
                    {
                        item.MarkSolving("正在上传工件模型到远端服务。");
                        progressDialog.RefreshItem(item, items);
                    });

                    LorlariaRemoteExecutionResult result;
                    try
                    {
                        // The blocking remote call runs on the thread pool. Progress messages from
                        // inside it are routed to this item through ReportSolveProgress.
                        result = await Task.Run(() => LorlariaRemoteApiClient.ExecuteWorkpiece(
                            item.SelectedWorkpiece,
                            parameters,
                            flavor,
                            apiKey,
                            message => ReportSolveProgress(item, message)));
                    }
                    catch (LorlariaRemoteApiException ex) when (ex.IsBillingStop)
                    {
                        // A billing stop ends the whole batch. This item is recorded as canceled
                        // rather than failed, and the remaining queued items are canceled next.
                        await InvokeOnUiThreadAsync(() =>
                        {
                            item.MarkCanceled($"计费受限：{ex.Message}");
                            AppendHistoryRecord(item);
                        });
                        await CancelQueuedItemsAsync($"计费受限，剩余工件已取消：{ex.Message}");
                        WriteCommandSummary($"{flavor.CommandName}: 计费受限（{ex.Code}）：{ex.Message}");
                        endState = "因计费受限而停止";
                        stoppedAbnormally = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other solve error fails only this item and moves on to the next one.
                        // Because of the continue, the import block below runs only when result
                        // has been assigned.
                        await InvokeOnUiThreadAsync(() =>
                        {
                            item.MarkFailed(ex.Message);
                            AppendHistoryRecord(item);
                            progressDialog.RefreshItem(item, items);
                        });
                        WriteCommandSummary($"{flavor.CommandName}: {item.DisplayLabel} 远端处理失败：{ex.Message}");
                        continue;
                    }

                    try
                    {
                        // The Importing status is published in its own UI-thread call before the
                        // import work starts.
                        await InvokeOnUiThreadAsync(() =>
                        {
                            item.MarkImporting("正在将远端结果导入 Rhino。");
                            progressDialog.RefreshItem(item, items);
                        });
                        await InvokeOnUiThreadAsync(() =>
                        {
                            // If the document has closed, this throws with
                            // DocumentUnavailableMessage. The catch below recognizes that through
                            // IsDocumentUnavailable and stops the batch.
                            var document = TryResolveDocument(docSerial) ?? throw new InvalidOperationException(DocumentUnavailableMessage);
                            // ImportResultIntoDocument returns the advanced cursor, and the next
                            // item's import starts from that value.
                            nextCursorX = ImportResultIntoDocument(document, result.ResultBytes, nextCursorX);
                            item.MarkCompleted("远端结果已导入 Rhino。");
                            AppendHistoryRecord(item, result);
                            progressDialog.RefreshItem(item, items);
                        });
                    }
                    catch (Exception ex)
                    {
                        await InvokeOnUiThreadAsync(() =>
                        {
                            item.MarkFailed(ex.Message);
                            // The history record still receives the solve result, even though the
                            // import failed.
                            AppendHistoryRecord(item, result);
                            progressDialog.RefreshItem(item, items);
                        });
                        WriteCommandSummary($"{flavor.CommandName}: {item.DisplayLabel} 导入失败：{ex.Message}");
                        // Only an unavailable document stops the batch. Any other import error
                        // leaves the later items queued, and the loop continues.
                        if (IsDocumentUnavailable(ex))
                        {
                            await CancelQueuedItemsAsync("目标文档已关闭，剩余工件已取消。");
                            endState = "已停止";
                            stoppedAbnormally = true;
                            break;
                        }
                    }
                }

                await InvokeOnUiThreadAsync(() =>
                {
                    if (stoppedAbnormally)
                    {
                        OnBatchFailed();
                    }
                    else
                    {
                        OnBatchCompleted();
                    }
                });
                WriteCommandSummary(BuildCompletionSummary(endState));
            }
            catch (Exception ex)
            {
                // If an unexpected exception escapes the loop, the failure callback is queued
                // without being awaited and its return value is discarded. The exception message
                // is then appended to the summary.
                _ = TryQueueOnUiThread(OnBatchFailed);
                WriteCommandSummary(BuildCompletionSummary("异常结束") + " " + ex.Message);
            }
            finally
            {
                // This runs on every exit path, including an unexpected exception, so the caller
                // is always notified for docSerial.
                onCompleted(docSerial);
            }
        }
    }
}
