/*
 * Builds one progress-dialog row for a batch workpiece. The row has a bold title with the batch
 * index and label, a status text, a message, a timing line, and a button that passes the item to
 * onCancel. Refresh re-reads the item's current status, message and elapsed times. The constructor
 * calls it once, so the row is filled before it is shown.
 */
using System;
using System.Globalization;
using Eto.Drawing;
using Eto.Forms;

namespace ModelingCommands
{
    internal sealed class LorlariaRemoteProgressRow : Panel
    {
        private readonly Label statusLabel;
        private readonly Label messageLabel;
        private readonly Label timeLabel;
        private readonly Button cancelButton;

        internal LorlariaRemoteProgressRow(LorlariaRemoteWorkpieceItem item, Action<LorlariaRemoteWorkpieceItem> onCancel)
        {
            Item = item ?? throw new ArgumentNullException(nameof(item));

            var titleLabel = new Label
            {
                Text = $"{item.BatchIndex}. {item.DisplayLabel}",
                TextColor = LorlariaRemoteUiPalette.TextPrimary,
                Font = new Font(SystemFont.Bold, 12),
            };
            statusLabel = new Label { TextColor = LorlariaRemoteUiPalette.TextPrimary };
            messageLabel = new Label { TextColor = LorlariaRemoteUiPalette.TextSecondary, Wrap = WrapMode.Word };
            timeLabel = new Label { TextColor = LorlariaRemoteUiPalette.TextSecondary };
            cancelButton = new Button { Text = "移出队列" };
            // The handler passes the row's Item. If onCancel is null, clicking the button does
            // nothing.
            cancelButton.Click += (_, _) => onCancel?.Invoke(Item);

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(8, 6),
                Padding = new Padding(12, 10),
            };
            // The null entry is an Eto layout spacer. It pushes the status label and the button to
            // the right end of the title row.
            layout.AddSeparateRow(titleLabel, null, statusLabel, cancelButton);
            layout.AddRow(messageLabel);
            layout.AddRow(timeLabel);

            Content = layout;
            Refresh();
        }

        internal LorlariaRemoteWorkpieceItem Item { get; }

        internal void Refresh()
        {
            statusLabel.Text = Item.Status switch
            {
                LorlariaRemoteBatchItemStatus.Queued => "排队中",
                LorlariaRemoteBatchItemStatus.Solving => "远端处理中",
                LorlariaRemoteBatchItemStatus.Importing => "导入中",
                LorlariaRemoteBatchItemStatus.Completed => "已完成",
                LorlariaRemoteBatchItemStatus.Failed => "失败",
                LorlariaRemoteBatchItemStatus.Canceled => "已取消",
                _ => Item.Status.ToString()
            };
            // Failed items show FailureMessage; every other status shows StatusMessage.
            messageLabel.Text = Item.Status == LorlariaRemoteBatchItemStatus.Failed ? Item.FailureMessage : Item.StatusMessage;
            timeLabel.Text = string.Format(
                CultureInfo.InvariantCulture,
                "总耗时 {0} · 远端 {1} · 导入 {2}",
                FormatElapsed(Item.TotalElapsed),
                FormatElapsed(Item.SolveElapsed),
                FormatElapsed(Item.ImportElapsed));
            // Only queued items can be removed from the queue, so the button is disabled once
            // solving begins.
            cancelButton.Enabled = Item.Status == LorlariaRemoteBatchItemStatus.Queued;
        }

        private static string FormatElapsed(TimeSpan elapsed)
        {
            // Durations under one hour show minutes and seconds, so 75 s gives 01:15. From one
            // hour up, unpadded hours are added, so 3725 s gives 1:02:05. Since mm is the minutes
            // component, it stays below 60.
            return elapsed.TotalHours >= 1
                ? elapsed.ToString(@"h\:mm\:ss", CultureInfo.InvariantCulture)
                : elapsed.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
        }
    }
}
