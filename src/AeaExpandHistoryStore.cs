/*
 * Keeps a generation history as one indented JSON array file under the user's application data
 * folder. LoadRecent, Append and DeleteById each take a single lock before calling LoadUnsafe, and
 * Append and DeleteById write back through SaveUnsafe, so the helpers are only meant to run while
 * that lock is held. Records are kept newest first by OrderTimeUtc, then by StartTimeUtc.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
namespace ModelingCommands
{
    /// <summary>
    /// 将每次生成的历史记录以 JSON 形式保存到用户的应用数据目录。
    /// </summary>
    internal static class AeaExpandHistoryStore
    {
        /// <summary>
        /// Guards every read-modify-write of the history file; it only coordinates callers within
        /// this process.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private const string DefaultFileName = "未保存文档";

        internal static string FilePath
        {
            get
            {
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ModelingCommands");
                return Path.Combine(folder, "AeaExpandHistory.json");
            }
        }

        /// <summary>
        /// A maxCount of zero or less returns every record, and a read failure yields an empty list
        /// here rather than null.
        /// </summary>
        internal static IReadOnlyList<AeaExpandHistoryRecord> LoadRecent(int maxCount = 0)
        {
            lock (SyncRoot)
            {
                // When OrderTimeUtc ties, records without a StartTimeUtc sort after those with
                // one, because null is treated as DateTime.MinValue.
                var list = LoadUnsafe()
                    .OrderByDescending(x => x.OrderTimeUtc)
                    .ThenByDescending(x => x.StartTimeUtc ?? DateTime.MinValue)
                    .ToList();
                return maxCount > 0 ? list.Take(maxCount).ToList() : list;
            }
        }

        internal static void Append(AeaExpandHistoryRecord record)
        {
            if (record == null)
                return;
            lock (SyncRoot)
            {
                // Null-on-error mode leaves an unreadable or unparsable file untouched, while a
                // missing file still yields an empty list and starts a new history.
                var all = LoadUnsafe(true);
                if (all == null)
                    return; // 历史文件读取失败时不覆盖已有记录
                // Missing fields are filled in before saving, so stored records always carry an
                // Id, file name, order time and model number.
                if (string.IsNullOrWhiteSpace(record.Id))
                    record.Id = Guid.NewGuid().ToString("N");
                if (string.IsNullOrWhiteSpace(record.FileName))
                    record.FileName = DefaultFileName;
                if (record.OrderTimeUtc == default)
                    record.OrderTimeUtc = DateTime.UtcNow;
                if (string.IsNullOrWhiteSpace(record.ModelNumber))
                    record.ModelNumber = "未编号";
                // Inserting at the front before the stable descending sort keeps the new record
                // ahead of older ones with an equal OrderTimeUtc.
                all.Insert(0, record);
                SaveUnsafe(all
                    .OrderByDescending(x => x.OrderTimeUtc)
                    .ThenByDescending(x => x.StartTimeUtc ?? DateTime.MinValue)
                    .ToList());
            }
        }

        /// <summary>从磁盘删除指定 Id 的生成历史记录。</summary>
        internal static bool DeleteById(string recordId)
        {
            if (string.IsNullOrWhiteSpace(recordId))
                return false;
            lock (SyncRoot)
            {
                var all = LoadUnsafe(true);
                if (all == null)
                    return false;
                // Matching ignores case and surrounding whitespace in the argument, and every
                // record sharing that Id is removed.
                int removed = all.RemoveAll(record =>
                    record != null
                    && string.Equals(record.Id, recordId.Trim(), StringComparison.OrdinalIgnoreCase));
                if (removed <= 0)
                    return false;
                SaveUnsafe(all);
                return true;
            }
        }

        private static List<AeaExpandHistoryRecord> LoadUnsafe(bool nullOnError = false)
        {
            var path = FilePath;
            if (!File.Exists(path))
                return new List<AeaExpandHistoryRecord>();
            try
            {
                string json = File.ReadAllText(path);
                var list = JsonConvert.DeserializeObject<List<AeaExpandHistoryRecord>>(json);
                // A JSON literal null becomes an empty list, and null entries in the array are
                // dropped.
                return list?.Where(x => x != null).ToList() ?? new List<AeaExpandHistoryRecord>();
            }
            catch
            {
                return nullOnError ? null : new List<AeaExpandHistoryRecord>();
            }
        }

        /// <summary>
        /// Overwrites the whole file with the given list after creating the folder; IO exceptions
        /// are not caught and reach the caller.
        /// </summary>
        private static void SaveUnsafe(IReadOnlyList<AeaExpandHistoryRecord> records)
        {
            var path = FilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
                Directory.CreateDirectory(dir);
            string json = JsonConvert.SerializeObject(records ?? Array.Empty<AeaExpandHistoryRecord>(), Formatting.Indented);
            File.WriteAllText(path, json);
        }

        /// <summary>
        /// 将「生成耗时」秒数格式化：总长小于 1 小时为「分:秒」，否则为「时:分:秒」（均不足补 0）。
        /// </summary>
        internal static string FormatDurationSeconds(double? seconds)
        {
            if (seconds == null || double.IsNaN(seconds.Value) || double.IsInfinity(seconds.Value) || seconds.Value < 0)
                return string.Empty;
            // For example, 3725 seconds gives 01:02:05 and 125 gives 02:05. Fractional seconds are
            // dropped, and 90000 seconds shows as 25:00:00 because the hour part comes from
            // TotalHours.
            var ts = TimeSpan.FromSeconds(seconds.Value);
            if (ts.TotalHours >= 1)
                return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}:{2:D2}", (int)ts.TotalHours, ts.Minutes, ts.Seconds);
            return string.Format(CultureInfo.InvariantCulture, "{0:D2}:{1:D2}", ts.Minutes, ts.Seconds);
        }
    }
}
