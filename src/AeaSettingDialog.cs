/*
 * Shows a modal settings dialog that edits a filtered subset of the parameter catalog against an
 * already loaded settings snapshot. The constructor filters the catalog into pages, then builds
 * every page view up front. Building a page creates one row editor per item and adds it to a
 * shared list, so all editors exist before the dialog opens. A list box on the left swaps the
 * prebuilt page views into a host panel. Save pushes every editor's value into the snapshot and
 * writes it through the settings store, while reset writes the store's default text instead;
 * either one sets Saved and closes the dialog.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.UI;

namespace ModelingCommands
{
    internal sealed class AeaSettingDialog : Dialog
    {
        private readonly AeaRemoteSettingsSnapshot snapshot;
        /// <summary>
        /// Holds the editors of every page, not only the visible one, in page, section and item
        /// order; OnSaveClicked walks this list to apply values.
        /// </summary>
        private readonly List<AeaSettingRowEditor> editors = new List<AeaSettingRowEditor>();
        /// <summary>
        /// Catalog pages left after BuildSettingPages filtering; a page's position here is also its
        /// list box index and its key in pageViewsByIndex.
        /// </summary>
        private readonly IReadOnlyList<AeaParameterCatalogPage> pages;
        /// <summary>
        /// Counts items after filtering, so it can be lower than the catalog totals shown beside it
        /// in the header.
        /// </summary>
        private readonly int editableParameterCount;
        /// <summary>
        /// Prebuilt scrollable view per page, keyed by page index, so switching pages reuses
        /// controls and keeps any unsaved edits in them.
        /// </summary>
        private readonly Dictionary<int, Control> pageViewsByIndex = new Dictionary<int, Control>();
        private readonly Panel pageHost;
        private readonly ListBox pageListBox;
        private static readonly Color WindowBackground = Color.FromArgb(21, 24, 29);
        private static readonly Color HeaderBackground = Color.FromArgb(28, 32, 39);
        private static readonly Color SidebarBackground = Color.FromArgb(26, 30, 36);
        private static readonly Color ContentBackground = Color.FromArgb(24, 27, 33);
        private static readonly Color SectionBackground = Color.FromArgb(31, 36, 44);
        private static readonly Color TextPrimary = Colors.White;
        private static readonly Color TextSecondary = Color.FromArgb(187, 193, 202);

        internal AeaSettingDialog(AeaRemoteSettingsSnapshot snapshot)
        {
            // Editors built below read from and later write to this snapshot, so it must be
            // present before any page is built.
            this.snapshot = snapshot ?? throw new ArgumentNullException(nameof(snapshot));
            this.pages = BuildSettingPages();
            this.editableParameterCount = this.pages.Sum(page => page.Sections.Sum(section => section.Items.Count));
            this.Title = "AEA Setting";
            this.Resizable = true;
            this.Padding = Padding.Empty;
            this.MinimumSize = new Size(860, 580);
            this.ClientSize = new Size(1220, 820);

            pageHost = new Panel
            {
                BackgroundColor = ContentBackground
            };

            // Each entry shows the page title and its filtered item count, e.g. a page whose
            // sections hold 5 and 7 items reads "title (12)".
            pageListBox = new ListBox
            {
                Width = 220,
                DataStore = pages.Select(page => string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} ({1})",
                    page.TitleCn,
                    page.Sections.Sum(section => section.Items.Count))).ToList()
            };
            // The handler is attached before SelectedIndex is set below, and it reads pageHost and
            // pageViewsByIndex, so both are created before that assignment.
            pageListBox.SelectedIndexChanged += OnSelectedPageChanged;

            // Building every page here fills the editors list with all exposed items; building a
            // page twice would register its editors twice.
            for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
            {
                pageViewsByIndex[pageIndex] = BuildPageContent(pages[pageIndex]);
            }

            // With no pages the index is -1, and RefreshPageContent then falls back to an empty
            // panel.
            pageListBox.SelectedIndex = pages.Count > 0 ? 0 : -1;
            // Called directly so the host shows the first page even if setting SelectedIndex
            // raised no change event.
            RefreshPageContent();

            var header = BuildHeaderCard();
            var sidebar = BuildSidebarCard();
            var footer = BuildFooterCard();

            var body = new TableLayout
            {
                Padding = new Padding(16, 14, 16, 14),
                Spacing = new Size(14, 0),
                Rows =
                {
                    new TableRow(new TableCell(sidebar, false), new TableCell(pageHost, true))
                    {
                        // Only the middle row scales vertically, so the header and footer keep
                        // their natural height when the window is resized.
                        ScaleHeight = true
                    }
                }
            };

            var root = new TableLayout
            {
                Padding = Padding.Empty,
                Spacing = Size.Empty,
                Rows =
                {
                    new TableRow(header) { ScaleHeight = false },
                    new TableRow(body) { ScaleHeight = true },
                    new TableRow(footer) { ScaleHeight = false }
                }
            };

            this.Content = new Panel
            {
                BackgroundColor = WindowBackground,
                Content = root
            };
        }

        /// <summary>
        /// Becomes true only after a successful save or reset; closing through Cancel leaves it
        /// false.
        /// </summary>
        internal bool Saved { get; private set; }

        internal void ShowForDoc(RhinoDoc doc)
        {
            // When Rhino's main Eto window is available it becomes the owner and modal parent;
            // otherwise the dialog is shown modally with no parent.
            if (RhinoEtoApp.MainWindow != null)
            {
                Owner = RhinoEtoApp.MainWindow;
                ShowModal(RhinoEtoApp.MainWindow);
                return;
            }

            ShowModal();
        }

        private Control BuildHeaderCard()
        {
            var title = new Label
            {
                Text = "AEA 参数设置",
                Font = new Font(SystemFont.Bold, 17),
                TextColor = TextPrimary
            };

            var subtitle = new Label
            {
                Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "设置界面当前开放 {0} 项可调参数。完整参数总表仍是 {1} 项实际配置、{2} 项语义参数。",
                    editableParameterCount,
                    AeaParameterCatalog.ConcreteParameterCount,
                    AeaParameterCatalog.SemanticParameterCount),
                TextColor = TextSecondary,
                Wrap = WrapMode.Word
            };

            // Shows the snapshot's file path, which is the file that save and reset write.
            var filePath = new Label
            {
                Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "参数文件：{0}\n提示：窗口可自由缩放；右侧参数区支持滚动；debug profile、diagnostics 级别和可视化调试级别不在这里开放，仍需手动改参数文件。",
                    snapshot.FilePath),
                TextColor = TextSecondary,
                Wrap = WrapMode.Word
            };

            var panelLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 8),
                Padding = new Padding(18, 16, 18, 16)
            };
            panelLayout.AddRow(title);
            panelLayout.AddRow(subtitle);
            panelLayout.AddRow(filePath);

            return new Panel
            {
                BackgroundColor = HeaderBackground,
                Content = panelLayout
            };
        }

        private Control BuildSidebarCard()
        {
            var title = new Label
            {
                Text = "分类导航",
                Font = new Font(SystemFont.Bold, 12),
                TextColor = TextPrimary
            };

            var tip = new Label
            {
                Text = "左侧选分类，右侧滚动查看与编辑。",
                TextColor = TextSecondary,
                Wrap = WrapMode.Word
            };

            var layout = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 10),
                Padding = new Padding(14)
            };
            layout.AddRow(title);
            layout.AddRow(tip);
            layout.AddRow(pageListBox);

            return new Panel
            {
                BackgroundColor = SidebarBackground,
                Content = layout
            };
        }

        private Control BuildFooterCard()
        {
            var resetButton = new Button { Text = "恢复默认" };
            resetButton.Click += OnResetClicked;

            var saveButton = new Button { Text = "保存" };
            saveButton.Click += OnSaveClicked;

            var cancelButton = new Button { Text = "取消" };
            cancelButton.Click += (_, __) => Close();

            var footerLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(12, 0),
                Padding = new Padding(16, 12, 16, 16)
            };
            // The leading null cell takes the spare width, which pushes the three buttons to the
            // right edge.
            footerLayout.AddRow(null, resetButton, saveButton, cancelButton);

            return new Panel
            {
                BackgroundColor = HeaderBackground,
                Content = footerLayout
            };
        }

        /// <summary>
        /// Returns new page and section objects built from the filtered items, dropping whole pages
        /// by id, diagnostics sections, and any section or page left with no items.
        /// </summary>
        private static IReadOnlyList<AeaParameterCatalogPage> BuildSettingPages()
        {
            var result = new List<AeaParameterCatalogPage>();
            foreach (var page in AeaParameterCatalog.Pages)
            {
                // Page ids are compared case-insensitively, so "Debug" is skipped as well as
                // "debug".
                if (string.Equals(page.Id, "runtime", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(page.Id, "debug", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var sections = new List<AeaParameterCatalogSection>();
                foreach (var section in page.Sections)
                {
                    if (string.Equals(section.Id, "diagnostics", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var items = section.Items.Where(ShouldExposeInSetting).ToList();
                    if (items.Count == 0)
                    {
                        continue;
                    }

                    // A section is rebuilt with only the kept items so that the counts shown in
                    // the UI match the editors actually created.
                    sections.Add(new AeaParameterCatalogSection(section.Id, section.TitleCn, items));
                }

                if (sections.Count == 0)
                {
                    continue;
                }

                // Only the page with id "perf" gets a replacement title; every other page keeps
                // its catalog title.
                var titleCn = string.Equals(page.Id, "perf", StringComparison.OrdinalIgnoreCase)
                    ? "运行参数"
                    : page.TitleCn;

                result.Add(new AeaParameterCatalogPage(page.Id, titleCn, sections));
            }

            return result;
        }

        /// <summary>
        /// Item-level filter that hides debug-profile entries, the active profile selector and
        /// diagnostics or visualization modes by path; a null item is also rejected.
        /// </summary>
        private static bool ShouldExposeInSetting(AeaParameterCatalogItem item)
        {
            if (item == null)
            {
                return false;
            }

            // Matches by prefix, so every key nested under the debug profile is hidden no matter
            // how deep it sits.
            if (item.Path.StartsWith("profiles.debug.", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (string.Equals(item.Path, "active_profile", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Matches by suffix, so a diagnostics_mode key is hidden under any profile or section.
            if (item.Path.EndsWith(".diagnostics_mode", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (item.Path.EndsWith(".groove_process_visualization", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        private Control BuildPageContent(AeaParameterCatalogPage page)
        {
            var pageLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 14),
                Padding = new Padding(18, 16, 18, 18)
            };
            pageLayout.AddRow(BuildPageIntroCard(page));

            foreach (var section in page.Sections)
            {
                pageLayout.AddRow(BuildSectionGroup(section));
            }

            // The trailing empty row takes the spare height, keeping the sections packed at the
            // top of the page.
            pageLayout.AddRow(null);

            // ExpandContentWidth makes the content follow the viewport width, so long pages scroll
            // vertically instead of widening.
            return new Scrollable
            {
                Border = BorderType.None,
                ExpandContentWidth = true,
                BackgroundColor = ContentBackground,
                Content = new Panel
                {
                    BackgroundColor = ContentBackground,
                    Content = pageLayout
                }
            };
        }

        private Control BuildPageIntroCard(AeaParameterCatalogPage page)
        {
            // Same filtered count that the list box entry for this page shows.
            var totalItems = page.Sections.Sum(section => section.Items.Count);
            var title = new Label
            {
                Text = page.TitleCn,
                Font = new Font(SystemFont.Bold, 14),
                TextColor = TextPrimary
            };

            var subtitle = new Label
            {
                Text = string.Format(
                    CultureInfo.InvariantCulture,
                    "本页共 {0} 项。",
                    totalItems),
                TextColor = TextSecondary
            };

            var introLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 6),
                Padding = new Padding(14)
            };
            introLayout.AddRow(title);
            introLayout.AddRow(subtitle);

            return new Panel
            {
                BackgroundColor = SectionBackground,
                Content = introLayout
            };
        }

        /// <summary>
        /// Besides returning the section panel, this creates one editor per item bound to the
        /// snapshot and registers it in the editors list, which Save depends on.
        /// </summary>
        private Control BuildSectionGroup(AeaParameterCatalogSection section)
        {
            var title = new Label
            {
                Text = section.TitleCn,
                Font = new Font(SystemFont.Bold, 12),
                TextColor = TextPrimary
            };

            var subtitle = new Label
            {
                Text = string.Format(CultureInfo.InvariantCulture, "{0} 项", section.Items.Count),
                TextColor = TextSecondary,
                VerticalAlignment = VerticalAlignment.Top
            };

            var headerLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(10, 0),
                Padding = new Padding(0)
            };
            // The null cell between title and count pushes the count to the right edge of the
            // section header.
            headerLayout.AddRow(title, null, subtitle);

            var itemsLayout = new StackLayout
            {
                Orientation = Orientation.Vertical,
                Spacing = 10
            };

            foreach (var item in section.Items)
            {
                var editor = new AeaSettingRowEditor(item, snapshot);
                editors.Add(editor);
                itemsLayout.Items.Add(editor.View);
            }

            var sectionLayout = new DynamicLayout
            {
                DefaultSpacing = new Size(0, 12),
                Padding = new Padding(14)
            };
            sectionLayout.AddRow(headerLayout);
            sectionLayout.AddRow(itemsLayout);

            return new Panel
            {
                BackgroundColor = SectionBackground,
                Content = sectionLayout
            };
        }

        private void OnSelectedPageChanged(object? sender, EventArgs e)
        {
            RefreshPageContent();
        }

        /// <summary>
        /// Looks up the prebuilt view for the selected index; an index of -1 or any unknown index
        /// falls back to page 0, or to an empty panel when there are no pages.
        /// </summary>
        private void RefreshPageContent()
        {
            var index = pageListBox.SelectedIndex;
            Control content;
            if (!pageViewsByIndex.TryGetValue(index, out content))
            {
                content = pages.Count > 0 ? pageViewsByIndex[0] : new Panel();
            }

            pageHost.Content = content;
        }

        private void OnResetClicked(object? sender, EventArgs e)
        {
            // Asks first, because reset overwrites the settings file and discards the snapshot and
            // every edit made in this dialog.
            var confirm = MessageBox.Show(
                this,
                "恢复默认后将覆盖当前设置文件，是否继续？",
                "AEASetting",
                MessageBoxButtons.YesNo,
                MessageBoxType.Question);

            if (confirm != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Writes the store's default JSON text rather than the snapshot, so the edited
                // values are never applied here.
                AeaRemoteSettingsStore.Save(AeaRemoteSettingsStore.GetDefaultJsonText());
                Saved = true;
                Close();
            }
            catch (Exception ex)
            {
                // On failure the dialog stays open and Saved keeps its previous value.
                MessageBox.Show(this, "恢复默认失败: " + ex.Message, "AEASetting", MessageBoxButtons.OK, MessageBoxType.Error);
            }
        }

        private void OnSaveClicked(object? sender, EventArgs e)
        {
            try
            {
                // Editors are applied in list order, and the loop stops at the first one that
                // reports an error.
                foreach (var editor in editors)
                {
                    string error;
                    // Each editor writes its value into the snapshot's root; editors earlier in
                    // the list have already done so when a later one fails.
                    if (!editor.TryApply(snapshot.Root, out error))
                    {
                        MessageBox.Show(this, error, "AEASetting", MessageBoxButtons.OK, MessageBoxType.Error);
                        // Returning here skips the file write, so a rejected value never reaches
                        // disk and the dialog stays open for correction.
                        return;
                    }
                }

                // Runs only after every editor has applied, writing the whole snapshot in one
                // call.
                AeaRemoteSettingsStore.Save(snapshot);
                Saved = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "保存参数文件失败: " + ex.Message, "AEASetting", MessageBoxButtons.OK, MessageBoxType.Error);
            }
        }
    }
}
