/*
 * Provides the TextDotEditor command, which picks one TextDot and shows a web page for editing it
 * in a single reusable Eto window. RunCommandImpl resolves the target in three stages and checks
 * that the plugin's web interface gives a base URL. It then builds the page address with the dot's
 * Id and queues ShowWindow on the UI thread. The static _activeWindow is shared by ShowWindow,
 * CloseActiveWindow and the window's Closed handler, so one editor window is tracked at a time. A
 * later call reuses that window and navigates it to the new address.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;

namespace ModelingCommands
{
    /// <summary>
    /// 打开 TextDot 编辑器窗口（Web UI）。
    /// 支持通过 CommandInputBridge.SetPendingTextDotEditorTarget 传入目标 Id；
    /// 未传入时回退为当前唯一选中的 TextDot；仍无目标则手动拾取。
    /// </summary>
    public sealed class TextDotEditorCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Set by ShowWindow and cleared when the window closes or fails to open. Null means the
        /// next ShowWindow creates a new window.
        /// </summary>
        private static TextDotEditorWindow _activeWindow;

        public override string EnglishName => "TextDotEditor";

        /// <summary>
        /// Marshals the close to the UI thread, where the Closed handler then clears the field.
        /// Exceptions from Close are ignored.
        /// </summary>
        internal static void CloseActiveWindow()
        {
            Rhino.RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                try
                {
                    _activeWindow?.Close();
                }
                catch
                {
                }
            }));
        }

        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            if (doc == null)
            {
                return Result.Failure;
            }

            TextDotEditorDiagnostics.Log("EditorCommand", "开始执行 TextDotEditor");

            Guid targetId = Guid.Empty;

            // 优先使用外部待处理目标（双击时传入）
            if (CommandInputBridge.TryConsumePendingTextDotEditorTarget(out var pendingId) && IsTextDot(doc, pendingId))
            {
                targetId = pendingId;
                TextDotEditorDiagnostics.Log("EditorCommand", $"使用待处理目标: {targetId:D}");
            }
            else
            {
                // 回退：使用当前唯一选中对象（若其为 TextDot）
                if (TryGetSingleSelectedTextDotId(doc, out var selectedId))
                {
                    targetId = selectedId;
                    TextDotEditorDiagnostics.Log("EditorCommand", $"使用当前选中目标: {targetId:D}");
                }
                else
                {
                    TextDotEditorDiagnostics.Log("EditorCommand", "进入手动选择 TextDot");
                    using var go = new GetObject();
                    go.SetCommandPrompt("选择要编辑的 TextDot");
                    go.GeometryFilter = ObjectType.TextDot;
                    go.SubObjectSelect = false;
                    // The picker accepts only TextDot geometry as whole objects and does not
                    // accept an empty pick.
                    go.AcceptNothing(false);

                    var res = go.Get();
                    if (res == Rhino.Input.GetResult.Cancel)
                    {
                        return Result.Cancel;
                    }

                    // Any other non-success result from the picker is returned to Rhino unchanged.
                    if (go.CommandResult() != Result.Success)
                    {
                        return go.CommandResult();
                    }

                    // A missing picked object gives Guid.Empty, which the check below turns into
                    // Cancel.
                    targetId = go.Object(0)?.ObjectId ?? Guid.Empty;
                }
            }

            if (targetId == Guid.Empty)
            {
                TextDotEditorDiagnostics.Log("EditorCommand", "未获得有效 TextDot Id，取消");
                RhinoApp.WriteLine("未选择有效的 TextDot。");
                return Result.Cancel;
            }

            var plugin = ModelingCommandsPlugin.Instance;
            // TryEnsureWebInterface must report success and give a non-blank base URL; otherwise
            // the command fails without opening a window.
            if (plugin == null || !plugin.TryEnsureWebInterface(out var url) || string.IsNullOrWhiteSpace(url))
            {
                TextDotEditorDiagnostics.Log("EditorCommand", "Web 服务不可用");
                RhinoApp.WriteLine("无法启动编辑界面：Web 服务不可用。");
                return Result.Failure;
            }

            // The page name is appended directly to the base URL. The Id goes into the query in
            // hyphenated D form and is escaped for use there.
            var uri = url + "textdot-editor.html?id=" + Uri.EscapeDataString(targetId.ToString("D"));
            TextDotEditorDiagnostics.Log("EditorCommand", "打开窗口 URL: " + uri);

            // Window work is posted to the UI thread, and the command returns Success once the
            // request is queued, before the window appears.
            RhinoApp.InvokeOnUiThread((Action)(() =>
            {
                ShowWindow(uri);
            }));
            RhinoApp.WriteLine("已打开 TextDot 编辑器：{0}", targetId);
            TextDotEditorDiagnostics.Log("EditorCommand", $"窗口打开请求已发送: {targetId:D}");

            return Result.Success;
        }

        /// <summary>
        /// Returns false for an empty Id, for an Id with no object in the document, and for an
        /// object whose geometry is not a TextDot.
        /// </summary>
        private static bool IsTextDot(RhinoDoc doc, Guid id)
        {
            if (doc == null || id == Guid.Empty)
            {
                return false;
            }

            var obj = doc.Objects.FindId(id);
            return obj?.Geometry is TextDot;
        }

        /// <summary>
        /// Succeeds only when exactly one object is selected and it is a TextDot. Otherwise id
        /// stays Guid.Empty.
        /// </summary>
        private static bool TryGetSingleSelectedTextDotId(RhinoDoc doc, out Guid id)
        {
            id = Guid.Empty;
            if (doc == null)
            {
                return false;
            }

            var selected = doc.Objects.GetSelectedObjects(false, false)?.ToList();
            if (selected == null || selected.Count != 1)
            {
                return false;
            }

            var obj = selected[0];
            if (!(obj?.Geometry is TextDot))
            {
                return false;
            }

            id = obj.Id;
            return id != Guid.Empty;
        }

        private static void ShowWindow(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            try
            {
                if (_activeWindow == null)
                {
                    TextDotEditorDiagnostics.Log("EditorWindow", "创建新窗口实例");
                    _activeWindow = new TextDotEditorWindow();
                    _activeWindow.Owner = RhinoEtoApp.MainWindow;
                    // Clearing the field on close makes the next ShowWindow create a fresh window
                    // instead of touching a closed one.
                    _activeWindow.Closed += (_, _) =>
                    {
                        _activeWindow = null;
                    };
                    PrepareWindow(_activeWindow);
                    _activeWindow.Show();
                    // Navigation is deferred with AsyncInvoke so it runs after Show has returned.
                    // The null check covers a window closed in the meantime.
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        _activeWindow?.Navigate(url);
                    });
                }
                else
                {
                    TextDotEditorDiagnostics.Log("EditorWindow", "复用已有窗口实例");
                    PrepareWindow(_activeWindow);
                    // A hidden reused window is shown again, then navigated and focused.
                    if (!_activeWindow.Visible)
                    {
                        _activeWindow.Show();
                    }
                    Eto.Forms.Application.Instance.AsyncInvoke(() =>
                    {
                        _activeWindow?.Navigate(url);
                    });
                    _activeWindow.Focus();
                }
            }
            catch
            {
                // Any exception closes whatever window exists and resets the field, so the next
                // call starts from a new window.
                TextDotEditorDiagnostics.Log("EditorWindow", "窗口打开失败");
                try
                {
                    _activeWindow?.Close();
                }
                catch
                {
                }
                _activeWindow = null;
                RhinoApp.WriteLine("未能打开 TextDot 编辑器窗口。");
            }
        }

        private static void PrepareWindow(Form window)
        {
            if (window == null)
            {
                return;
            }

            window.ShowInTaskbar = true;
            window.WindowState = WindowState.Normal;
            // Topmost brings the window in front of Rhino. The timer below clears it after 1.2 s
            // so the window does not stay above other windows.
            window.Topmost = true;
            try
            {
                // Without a primary screen, an 1100 by 760 area at the origin is assumed. The
                // window size falls back from Size to ClientSize and then to 900 by 700.
                var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1100, 760);
                var size = window.Size;
                if (size.Width <= 0 || size.Height <= 0)
                {
                    size = window.ClientSize;
                }
                if (size.Width <= 0 || size.Height <= 0)
                {
                    size = new Size(900, 700);
                }
                // Example: an area at (0,0) of 1920 by 1040 and a window of 960 by 720 give x =
                // 480 and y = 160. A window larger than the area is placed at the area's left or
                // top edge because of Math.Max.
                var x = (int)Math.Round(area.X + Math.Max(0, (area.Width - size.Width) / 2f));
                var y = (int)Math.Round(area.Y + Math.Max(0, (area.Height - size.Height) / 2f));
                window.Location = new Eto.Drawing.Point(x, y);
            }
            catch
            {
            }

            try
            {
                // Eto's UITimer interval is in seconds. The handler stops the timer on its first
                // tick, so it fires only once.
                var timer = new Eto.Forms.UITimer { Interval = 1.2 };
                timer.Elapsed += (_, _) =>
                {
                    timer.Stop();
                    if (window != null)
                    {
                        window.Topmost = false;
                    }
                };
                timer.Start();
            }
            catch
            {
            }
        }

        private sealed class TextDotEditorWindow : Form
        {
            private readonly WebView _webView;

            public TextDotEditorWindow()
            {
                Title = "TextDot 编辑器";
                Padding = 10;
                MinimumSize = new Size(720, 540);
                ClientSize = new Size(960, 720);
                Resizable = true;

                _webView = new WebView();
                var layout = new DynamicLayout
                {
                    Padding = new Padding(0),
                    Spacing = new Size(6, 8)
                };
                // The web view is added with yscale so it takes the layout's spare vertical space
                // as the window is resized.
                layout.Add(_webView, yscale: true);
                Content = layout;
            }

            public void Navigate(string url)
            {
                if (string.IsNullOrWhiteSpace(url))
                {
                    return;
                }
                try
                {
                    // A string that Uri cannot parse throws, which is ignored and leaves the
                    // current page in place.
                    _webView.Url = new Uri(url);
                }
                catch
                {
                }
            }
        }
    }
}
