/*
 * Hosts a Rhino dockable panel that shows a web workbench in an embedded web view, with a row of
 * buttons that switch between sections of that web UI. The static host registers the panel type
 * once, opens it, finds the panel for the active document and passes it a base URL. The panel
 * turns that URL into a section URL by appending query parameters and navigates to it. The current
 * section key is shared state: the buttons, SetBaseUrl and RefreshCurrentPage all navigate to it,
 * and UpdateNavState uses it to recolor the buttons and set the subtitle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.PlugIns;
using Rhino.UI;

namespace ModelingCommands;

/// <summary>
/// The fixed Guid gives the panel type a stable identity for Rhino's panel registration and lookup
/// by type.
/// </summary>
[Guid("5A885D1A-41A9-4C33-8D5F-6E9E6A8F8F01")]
public sealed class LorlariaWorkbenchPanel : Panel
{
    /// <summary>
    /// Shared with LorlariaWorkbenchPanelHost, which registers the panel under this same title.
    /// </summary>
    internal const string PanelTitle = "Alnetor 工作台";

    private readonly WebView _webView = new();
    private readonly Label _subtitleLabel = new() { Text = "Rhino 内嵌建模控制台", TextColor = Colors.Gray };
    private readonly Label _statusLabel = new() { Text = string.Empty, TextColor = Colors.Gray };
    /// <summary>
    /// Maps section keys to buttons, ignoring case; CreateNavButton fills it and UpdateNavState
    /// reads it to highlight the current section.
    /// </summary>
    private readonly Dictionary<string, Button> _buttons = new(StringComparer.OrdinalIgnoreCase);

    private string _baseUrl = string.Empty;
    /// <summary>
    /// NavigateToSection always stores this in lowercase, so the subtitle switch in UpdateNavState
    /// can match it exactly.
    /// </summary>
    private string _currentSection = "bianhao";

    public LorlariaWorkbenchPanel()
    {
        Padding = Padding.Empty;

        var navLayout = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Padding = new Padding(12, 8, 12, 8),
            Spacing = 8,
            Items =
            {
                CreateNavButton("编号", "bianhao"),
                CreateNavButton("加工图", "jiagongtu"),
                CreateNavButton("折边", "zhebian"),
                CreateNavButton("展开", "aea"),
                CreateNavButton("设置", "settings"),
                null
            }
        };

        var headerLayout = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Padding = new Padding(12, 10, 12, 0),
            Spacing = 4,
            Items =
            {
                new Label
                {
                    Text = PanelTitle,
                    Font = SystemFonts.Bold(14)
                },
                _subtitleLabel,
                navLayout,
                _statusLabel
            }
        };

        var rootLayout = new DynamicLayout
        {
            Padding = new Padding(0),
            Spacing = new Size(0, 0)
        };

        rootLayout.AddRow(headerLayout);
        // The null x-scale and true y-scale let the web view take all the height left below the
        // header.
        rootLayout.Add(_webView, null, true);
        Content = rootLayout;

        // The buttons were registered while navLayout was built, so this call can highlight the
        // default section at startup.
        UpdateNavState();
    }

    internal void SetBaseUrl(string url)
    {
        // A blank URL is stored but triggers no navigation, so the page already shown stays
        // loaded.
        _baseUrl = url ?? string.Empty;

        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return;
        }

        NavigateToSection(_currentSection, forceReload: true);
    }

    internal void RefreshCurrentPage()
    {
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            return;
        }

        NavigateToSection(_currentSection, forceReload: true);
    }

    private Button CreateNavButton(string text, string sectionKey)
    {
        var button = new Button { Text = text };
        // No forced reload is needed because BuildWorkbenchUrl adds a new timestamp, so each click
        // produces a different URL.
        button.Click += (_, _) => NavigateToSection(sectionKey, forceReload: false);
        _buttons[sectionKey] = button;
        return button;
    }

    private void NavigateToSection(string sectionKey, bool forceReload)
    {
        // For example, " Zhebian " becomes "zhebian", and a blank key falls back to "bianhao".
        var normalized = string.IsNullOrWhiteSpace(sectionKey) ? "bianhao" : sectionKey.Trim().ToLowerInvariant();
        _currentSection = normalized;
        UpdateNavState();

        // The section and highlight are updated even without a base URL, so a URL supplied later
        // opens this section.
        if (string.IsNullOrWhiteSpace(_baseUrl))
        {
            _statusLabel.Text = "Web UI 尚未就绪";
            return;
        }

        var targetUrl = BuildWorkbenchUrl(_baseUrl, normalized);
        try
        {
            _statusLabel.Text = string.Empty;
            // The Uri constructor throws for a non-absolute string, and BuildWorkbenchUrl returns
            // such a base URL unchanged, so that case ends in the catch block.
            _webView.Url = new Uri(targetUrl);
            if (forceReload)
            {
                _webView.Reload();
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = "页面加载失败";
            RhinoApp.WriteLine("Alnetor 工作台加载失败: " + ex.Message);
        }
    }

    private void UpdateNavState()
    {
        foreach (var pair in _buttons)
        {
            var isCurrent = string.Equals(pair.Key, _currentSection, StringComparison.OrdinalIgnoreCase);
            pair.Value.BackgroundColor = isCurrent
                ? Color.FromArgb(96, 211, 148, 255)
                : Color.FromArgb(59, 73, 92, 255);
            pair.Value.TextColor = isCurrent ? Color.FromArgb(8, 17, 30, 255) : Colors.White;
        }

        // Any key without a case here shows the generic console subtitle.
        _subtitleLabel.Text = _currentSection switch
        {
            "bianhao" => "编号工作区",
            "jiagongtu" => "加工图工作区",
            "zhebian" => "折边工作区",
            "aea" => "展开工作区",
            "settings" => "设置工作区",
            _ => "Rhino 内嵌建模控制台"
        };
    }

    private static string BuildWorkbenchUrl(string baseUrl, string sectionKey)
    {
        if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri is null)
        {
            return baseUrl;
        }

        var uriBuilder = new UriBuilder(uri);
        var query = uriBuilder.Query;
        // The Query getter includes a leading '?', which is removed here so that assigning the
        // query back does not produce "??".
        if (!string.IsNullOrEmpty(query) && query[0] == '?')
        {
            query = query.Substring(1);
        }

        var paramTs = "_ts=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var nextQuery = string.IsNullOrWhiteSpace(query)
            ? "host=rhino&workspace=1&section=" + Uri.EscapeDataString(sectionKey) + "&" + paramTs
            : $"{query}&host=rhino&workspace=1&section={Uri.EscapeDataString(sectionKey)}&{paramTs}";

        uriBuilder.Query = nextQuery;
        return uriBuilder.Uri.ToString();
    }
}

internal static class LorlariaWorkbenchPanelHost
{
    /// <summary>
    /// Static, so the panel type is registered at most once per process.
    /// </summary>
    private static bool _registered;

    internal static void EnsureRegistered(PlugIn plugin)
    {
        if (_registered || plugin is null)
        {
            return;
        }

        Panels.RegisterPanel(plugin, typeof(LorlariaWorkbenchPanel), LorlariaWorkbenchPanel.PanelTitle, null, PanelType.System);
        _registered = true;
    }

    /// <summary>
    /// Returns false if the plugin instance is missing, if no panel can be found after opening, or
    /// if any step throws; the exception message is written to the Rhino command line.
    /// </summary>
    internal static bool TryShow(string baseUrl)
    {
        try
        {
            var plugin = ModelingCommandsPlugin.Instance;
            if (plugin is null)
            {
                return false;
            }

            EnsureRegistered(plugin);
            // The panel is opened before the lookup so that GetPanel has an instance for the
            // active document.
            Panels.OpenPanel(typeof(LorlariaWorkbenchPanel));

            var panel = Panels.GetPanel<LorlariaWorkbenchPanel>(RhinoDoc.ActiveDoc);
            if (panel is null)
            {
                return false;
            }

            panel.SetBaseUrl(baseUrl);
            return true;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine("Alnetor 工作台打开失败: " + ex.Message);
            return false;
        }
    }

    internal static void Refresh()
    {
        try
        {
            // Does nothing when no panel exists for the active document.
            var panel = Panels.GetPanel<LorlariaWorkbenchPanel>(RhinoDoc.ActiveDoc);
            panel?.RefreshCurrentPage();
        }
        catch
        {
            // Ignore UI refresh errors silently.
        }
    }
}
