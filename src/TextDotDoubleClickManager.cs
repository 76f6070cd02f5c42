/*
 * Watches mouse double-clicks in Rhino and, when exactly one TextDot is selected, runs the
 * TextDotEditor command aimed at that dot. The static manager owns a single TextDotMouseCallback.
 * It creates that callback lazily in EnsureInitialized, with the enabled state read from
 * CommandInputBridge, and lets ApplySetting and Dispose toggle or release it. On a double-click
 * the callback first tries to mark the event as handled. It then filters by the enabled flag, the
 * active document and a 450 ms debounce. Finally, on the UI thread, it hands the dot's Id to
 * CommandInputBridge and runs the command script.
 */
using System;
using System.Linq;
using ModelingCommands.Web;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.UI;
using System.Reflection;

namespace ModelingCommands
{
    /// <summary>
    /// 全局鼠标回调：双击 TextDot 自动打开编辑器并传入对象 Id。
    /// 生命周期由插件负责（初始化/启用/关闭 回调）。
    /// </summary>
    internal static class TextDotDoubleClickManager
    {
        /// <summary>
        /// Null until EnsureInitialized runs and again after Dispose, so at most one callback is
        /// held at a time.
        /// </summary>
        private static TextDotMouseCallback? _callback;

        /// <summary>
        /// 确保回调已注册。
        /// </summary>
        public static void EnsureInitialized()
        {
            // Repeated calls keep the existing instance and do not read the stored setting again.
            if (_callback != null)
            {
                return;
            }

            _callback = new TextDotMouseCallback();
            _callback.Enabled = CommandInputBridge.GetTextDotDoubleClickEditEnabled();
        }

        /// <summary>
        /// 按设置同步启用状态（供前端 Comm 调用）。
        /// </summary>
        public static void ApplySetting(bool enabled)
        {
            EnsureInitialized();
            if (_callback != null)
            {
                _callback.Enabled = enabled;
            }
        }

        public static void Dispose()
        {
            if (_callback == null)
            {
                return;
            }
            // Disabling before dropping the reference stops Rhino from calling this callback. A
            // later EnsureInitialized then builds a fresh one.
            _callback.Enabled = false;
            _callback = null;
        }

        /// <summary>
        /// 全局鼠标回调实现。
        /// 注意：MouseCallback 的回调是全局的；这里只在单选中且为 TextDot 时触发。
        /// </summary>
        private sealed class TextDotMouseCallback : MouseCallback
        {
            /// <summary>
            /// Time of the last accepted double-click, in UTC. MinValue lets the very first one
            /// pass the debounce.
            /// </summary>
            private DateTime _lastTriggeredUtc = DateTime.MinValue;
            private static readonly TimeSpan TriggerInterval = TimeSpan.FromMilliseconds(450);

            protected override void OnMouseDoubleClick(MouseCallbackEventArgs e)
            {
                TextDotEditorDiagnostics.Log("DoubleClick", "收到双击事件");

                // 只在单选中且为 TextDot 时拦截默认双击
                var current = Rhino.RhinoDoc.ActiveDoc?.Objects.GetSelectedObjects(false, false)?.ToList();
                bool singleTextDot = current?.Count == 1 && current[0]?.Geometry is TextDot;
                // The suppression attempt is made before the Enabled check, so it happens whenever
                // a single TextDot is selected, even while the feature is switched off.
                if (singleTextDot && TrySuppressDefaultDoubleClick(e))
                {
                    TextDotEditorDiagnostics.Log("DoubleClick", "已尝试拦截 Rhino 默认双击行为");
                }
                else if (singleTextDot)
                {
                    TextDotEditorDiagnostics.Log("DoubleClick", "未找到可写 Cancel/Handled，无法明确拦截默认双击");
                }

                if (!Enabled)
                {
                    TextDotEditorDiagnostics.Log("DoubleClick", "已忽略：功能未启用");
                    return;
                }
                if (Rhino.RhinoDoc.ActiveDoc == null)
                {
                    TextDotEditorDiagnostics.Log("DoubleClick", "已忽略：ActiveDoc 为空");
                    return;
                }

                // 防抖：避免连续双击重复触发
                var now = DateTime.UtcNow;
                // Example: a double-click 300 ms after an accepted one is dropped and does not
                // move the timestamp, while one 500 ms later passes and becomes the new reference.
                if (now - _lastTriggeredUtc < TriggerInterval)
                {
                    TextDotEditorDiagnostics.Log("DoubleClick", "已忽略：防抖触发");
                    return;
                }
                _lastTriggeredUtc = now;

                // 切到 UI 线程再取选择状态
                RhinoApp.InvokeOnUiThread(new Action(() =>
                {
                    var doc = Rhino.RhinoDoc.ActiveDoc;
                    if (doc == null)
                    {
                        TextDotEditorDiagnostics.Log("DoubleClick", "UI线程中 ActiveDoc 为空");
                        return;
                    }

                    // The selection is read again here because it can change between the mouse
                    // event and this delegate running.
                    var selected = doc.Objects.GetSelectedObjects(false, false)?.ToList();
                    if (selected == null || selected.Count != 1)
                    {
                        TextDotEditorDiagnostics.Log("DoubleClick", "已忽略：当前选择对象数不为1");
                        return;
                    }

                    var ro = selected[0];
                    if (!(ro?.Geometry is TextDot))
                    {
                        TextDotEditorDiagnostics.Log("DoubleClick", "已忽略：所选对象不是 TextDot");
                        return;
                    }

                    // 传入目标 Id，使编辑器脱离“依赖面板选中项”的隐式状态
                    TextDotEditorDiagnostics.Log("DoubleClick", $"触发编辑器命令，目标: {ro.Id:D}");
                    // The target is stored before RunScript so that the command started by the
                    // script can take it instead of looking at the selection.
                    CommandInputBridge.SetPendingTextDotEditorTarget(ro.Id);
                    try
                    {
                        // The leading "!" cancels any running command first. Passing false stops
                        // the script from being echoed to the command line.
                        RhinoApp.RunScript("! _TextDotEditor", false);
                    }
                    catch (Exception ex)
                    {
                        TextDotEditorDiagnostics.Log("DoubleClick", $"RunScript 异常: {ex.Message}");
                        RhinoApp.WriteLine("双击 TextDot 打开编辑器失败: " + ex.Message);
                    }
                }));
            }

            /// <summary>
            /// Uses reflection to look for writable bool properties named Cancel or Handled on the
            /// runtime event-args type, and sets each one found to true. It returns true if at
            /// least one was set. Any exception during lookup or setting is swallowed, and the
            /// result reached so far is returned.
            /// </summary>
            private static bool TrySuppressDefaultDoubleClick(MouseCallbackEventArgs e)
            {
                if (e == null)
                {
                    return false;
                }

                bool suppressApplied = false;
                try
                {
                    var eventType = e.GetType();

                    var cancelProp = eventType.GetProperty("Cancel");
                    if (cancelProp != null &&
                        cancelProp.CanWrite &&
                        cancelProp.PropertyType == typeof(bool))
                    {
                        cancelProp.SetValue(e, true);
                        suppressApplied = true;
                    }

                    var handledProp = eventType.GetProperty("Handled");
                    if (handledProp != null &&
                        handledProp.CanWrite &&
                        handledProp.PropertyType == typeof(bool))
                    {
                        handledProp.SetValue(e, true);
                        suppressApplied = true;
                    }
                }
                catch
                {
                }

                return suppressApplied;
            }
        }
    }
}
