/*
 * Builds a fixed, read-only catalog of configuration parameters grouped into pages and then
 * sections, where each item carries a dotted key, a semantic key, a Chinese name, a unit, a value
 * kind, a description and any allowed choices. Parameter definitions are kept as prototype arrays
 * without prefixes. Global sections prepend a section prefix. Profile sections are stamped out
 * once per profile id under "profiles.<id>." and share a "profiles.__profile__." semantic key. The
 * whole tree is built once during type initialization into PagesInternal, and the count properties
 * read from that single instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModelingCommands
{
    /// <summary>
    /// Static only, so the catalog keeps no per-call state; every member reads the same tree built
    /// by the type initializer.
    /// </summary>
    internal static class AeaParameterCatalog
    {
        /// <summary>
        /// Returns the same cached page list on every call, in the order base, geometry, runtime,
        /// debug, perf that BuildPages creates.
        /// </summary>
        internal static IReadOnlyList<AeaParameterCatalogPage> Pages
        {
            get { return PagesInternal; }
        }

        /// <summary>
        /// Counts every item in every section, so each profile's copy counts separately. With the
        /// current prototypes that is 5 + 2 + 25 + 1 global items plus 2 × (1 + 6 + 22 + 13)
        /// profile items, giving 33 + 84 = 117. It is recomputed on each read.
        /// </summary>
        internal static int ConcreteParameterCount
        {
            get { return PagesInternal.Sum(page => page.Sections.Sum(section => section.Items.Count)); }
        }

        /// <summary>
        /// Collapses items that share a semantic key, ignoring case. Because the debug and perf
        /// items both map to "profiles.__profile__..." keys, the 84 profile items reduce to 42,
        /// giving 33 + 42 = 75 against 117 concrete items.
        /// </summary>
        internal static int SemanticParameterCount
        {
            get
            {
                return PagesInternal
                    .SelectMany(page => page.Sections)
                    .SelectMany(section => section.Items)
                    .Select(item => item.SemanticKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Count();
            }
        }

        /// <summary>
        /// The runtime page is written out inline instead of through BuildGlobalSection because its
        /// single item, "active_profile", has no prefix, so its key and semantic key are the bare
        /// name. The choice lists and prototype arrays read here are static fields declared further
        /// down, so they have to be initialized before this runs (see PagesInternal).
        /// </summary>
        private static IReadOnlyList<AeaParameterCatalogPage> BuildPages()
        {
            return new[]
            {
                new AeaParameterCatalogPage(
                    "base",
                    "基础命令",
                    new[]
                    {
                        BuildGlobalSection("command_defaults", "命令默认输入", "command_defaults", CommandDefaultsPrototypes),
                        BuildGlobalSection("groove_pass", "刨槽流程", "groove_pass", GroovePassPrototypes)
                    }),
                new AeaParameterCatalogPage(
                    "geometry",
                    "几何与制造",
                    new[]
                    {
                        BuildGlobalSection("geometry_tolerances", "几何公差与制造重建", "geometry_tolerances", GeometryTolerancePrototypes)
                    }),
                new AeaParameterCatalogPage(
                    "runtime",
                    "运行配置",
                    new[]
                    {
                        new AeaParameterCatalogSection(
                            "profile_selection",
                            "Profile 选择",
                            new[]
                            {
                                new AeaParameterCatalogItem(
                                    "active_profile",
                                    "active_profile",
                                    "默认活动 Profile",
                                    "Profile",
                                    AeaParameterValueKind.Choice,
                                    "参数文件中的默认活动 profile。运行时仍可能被环境变量、调试宿主或构建类型覆盖。",
                                    ActiveProfileChoices)
                            })
                    }),
                BuildProfilePage("debug", "Debug Profile"),
                BuildProfilePage("perf", "Perf Profile")
            };
        }

        /// <summary>
        /// Produces the same four sections for any profile id, so the debug and perf pages differ
        /// only in id, title and key prefix. Section id "labor" is paired with key prefix
        /// "labor_phase", and "material" with "material_phase"; section ids never enter the keys.
        /// Diagnostics passes an empty prefix, so its key is "profiles.debug.diagnostics_mode" with
        /// no extra segment.
        /// </summary>
        private static AeaParameterCatalogPage BuildProfilePage(string profileId, string titleCn)
        {
            return new AeaParameterCatalogPage(
                profileId,
                titleCn,
                new[]
                {
                    BuildProfileSection(
                        profileId,
                        "diagnostics",
                        "诊断模式",
                        string.Empty,
                        new[] { new ParameterPrototype("diagnostics_mode", "诊断输出模式", "模式", AeaParameterValueKind.Choice, "控制该 profile 的 diagnostics 保留量。", DiagnosticsModeChoices) }),
                    BuildProfileSection(profileId, "rhino_output", "Rhino 输出", "rhino_output", RhinoOutputPrototypes),
                    BuildProfileSection(profileId, "labor", "人工成本阶段", "labor_phase", LaborPhasePrototypes),
                    BuildProfileSection(profileId, "material", "省料阶段", "material_phase", MaterialPhasePrototypes)
                });
        }

        /// <summary>
        /// Key and semantic key are identical for global items: prefix "groove_pass" and prototype
        /// key "knife_end_trim_per_side_mm" give "groove_pass.knife_end_trim_per_side_mm" for both.
        /// ToList materializes the items now, so the section holds a fixed list instead of
        /// re-running the projection on each enumeration.
        /// </summary>
        private static AeaParameterCatalogSection BuildGlobalSection(
            string sectionId,
            string titleCn,
            string prefix,
            IEnumerable<ParameterPrototype> prototypes)
        {
            return new AeaParameterCatalogSection(
                sectionId,
                titleCn,
                prototypes.Select(x => new AeaParameterCatalogItem(
                    prefix + "." + x.Key,
                    prefix + "." + x.Key,
                    x.NameCn,
                    x.Unit,
                    x.ValueKind,
                    x.DescriptionCn,
                    x.Choices)).ToList());
        }

        /// <summary>
        /// Concrete keys embed the profile id, while semantic keys use the literal "__profile__"
        /// segment; this is what lets SemanticParameterCount merge the per-profile copies. For
        /// example, profile "perf", prefix "labor_phase" and key "beam_width" give
        /// "profiles.perf.labor_phase.beam_width" and the semantic key
        /// "profiles.__profile__.labor_phase.beam_width". A null, empty or whitespace prefix drops
        /// the prefix segment entirely.
        /// </summary>
        private static AeaParameterCatalogSection BuildProfileSection(
            string profileId,
            string sectionId,
            string titleCn,
            string prefix,
            IEnumerable<ParameterPrototype> prototypes)
        {
            return new AeaParameterCatalogSection(
                sectionId,
                titleCn,
                prototypes.Select(x => new AeaParameterCatalogItem(
                    "profiles." + profileId + "." + (string.IsNullOrWhiteSpace(prefix) ? x.Key : prefix + "." + x.Key),
                    "profiles.__profile__." + (string.IsNullOrWhiteSpace(prefix) ? x.Key : prefix + "." + x.Key),
                    x.NameCn,
                    x.Unit,
                    x.ValueKind,
                    x.DescriptionCn,
                    x.Choices)).ToList());
        }

        /// <summary>
        /// Profile-independent template for one parameter that holds only the bare key; the builder
        /// methods add the section or profile path.
        /// </summary>
        private sealed class ParameterPrototype
        {
            internal ParameterPrototype(
                string key,
                string nameCn,
                string unit,
                AeaParameterValueKind valueKind,
                string descriptionCn,
                IReadOnlyList<AeaParameterCatalogChoice> choices = null)
            {
                // Null text arguments become empty strings, so built items never carry null keys,
                // names, units or descriptions.
                Key = key ?? string.Empty;
                NameCn = nameCn ?? string.Empty;
                Unit = unit ?? string.Empty;
                ValueKind = valueKind;
                DescriptionCn = descriptionCn ?? string.Empty;
                // Items without choices, which here covers every non-Choice kind, get an empty
                // array instead of null, so consumers can enumerate Choices without a null check.
                Choices = choices ?? Array.Empty<AeaParameterCatalogChoice>();
            }

            internal string Key { get; }
            internal string NameCn { get; }
            internal string Unit { get; }
            internal AeaParameterValueKind ValueKind { get; }
            internal string DescriptionCn { get; }
            internal IReadOnlyList<AeaParameterCatalogChoice> Choices { get; }
        }

        /// <summary>
        /// These values are the same strings as the profile ids passed to BuildProfilePage. Nothing
        /// in this file ties the two lists together, so adding a profile page does not add a choice
        /// here.
        /// </summary>
        private static readonly IReadOnlyList<AeaParameterCatalogChoice> ActiveProfileChoices = new[]
        {
            new AeaParameterCatalogChoice("debug", "调试"),
            new AeaParameterCatalogChoice("perf", "性能")
        };

        /// <summary>
        /// Shared by the diagnostics_mode item of each profile page.
        /// </summary>
        private static readonly IReadOnlyList<AeaParameterCatalogChoice> DiagnosticsModeChoices = new[]
        {
            new AeaParameterCatalogChoice("full", "完整"),
            new AeaParameterCatalogChoice("minimal", "精简")
        };

        /// <summary>
        /// Used by groove_process_visualization in the rhino_output section of each profile page.
        /// </summary>
        private static readonly IReadOnlyList<AeaParameterCatalogChoice> GrooveVisualizationChoices = new[]
        {
            new AeaParameterCatalogChoice("detailed", "详细"),
            new AeaParameterCatalogChoice("off", "关闭")
        };

        /// <summary>
        /// These become "command_defaults.*" keys on the base page; all five are millimetre
        /// doubles.
        /// </summary>
        private static readonly ParameterPrototype[] CommandDefaultsPrototypes = new[]
        {
            new ParameterPrototype("thickness", "料厚", "mm", AeaParameterValueKind.Double, "AEA 命令弹参时的默认板厚。"),
            new ParameterPrototype("fold_height_min", "折边最小高度", "mm", AeaParameterValueKind.Double, "AEA 命令弹参时的最小折边高度默认值。"),
            new ParameterPrototype("fold_height_max", "折边最大高度", "mm", AeaParameterValueKind.Double, "AEA 命令弹参时的最大折边高度默认值。"),
            new ParameterPrototype("min_arc_sagitta", "圆弧最小弦高", "mm", AeaParameterValueKind.Double, "内部兼容参数，用于圆弧统计和几何诊断，不再作为命令 prompt 输入项。"),
            new ParameterPrototype("min_arc_length", "启用中性层的最小弧边长度", "mm", AeaParameterValueKind.Double, "内部兼容参数，用于圆弧统计和几何诊断，不再作为命令 prompt 输入项。")
        };

        /// <summary>
        /// These become "groove_pass.*" keys; the tool model path is the only String-kind item in
        /// the catalog.
        /// </summary>
        private static readonly ParameterPrototype[] GroovePassPrototypes = new[]
        {
            new ParameterPrototype("knife_model_relative_path", "刨槽刀具模型相对路径", "路径", AeaParameterValueKind.String, "AEA 刨槽流程读取的刀具 3dm 相对路径。"),
            new ParameterPrototype("knife_end_trim_per_side_mm", "刀具两端每侧内缩量", "mm", AeaParameterValueKind.Double, "刀具测试时，相对折弯线两端各内缩的长度。")
        };

        /// <summary>
        /// Forms the single section of the geometry page under the "geometry_tolerances." prefix.
        /// All 25 entries are Double except the two preprocess switches, which are Boolean.
        /// </summary>
        private static readonly ParameterPrototype[] GeometryTolerancePrototypes = new[]
        {
            new ParameterPrototype("near_linear_sagitta_mm", "近线性弦高阈值", "mm", AeaParameterValueKind.Double, "弦高不超过该值的公共边按直线处理。"),
            new ParameterPrototype("layout_overlap_area_tolerance_mm2", "布局有效重叠面积容差", "mm²", AeaParameterValueKind.Double, "Step 4/7 判断 overlap 时允许忽略的极小重叠面积。"),
            new ParameterPrototype("layout_overlap_bbox_z_tolerance_mm", "布局 overlap 预筛 Z 容差", "mm", AeaParameterValueKind.Double, "避免 2D 轮廓因极小 Z 漂移被 3D bbox 误判过滤。"),
            new ParameterPrototype("layout_overlap_sliver_depth_tolerance_mm", "长条误差重叠深度容差", "mm", AeaParameterValueKind.Double, "只对 host face 生效，用于放过很浅的细长误差重叠。"),
            new ParameterPrototype("layout_overlap_sliver_min_coverage_ratio", "长条误差最小覆盖率", "比例", AeaParameterValueKind.Double, "只有沿共享边覆盖比例达到该值时，才把重叠视为 host-edge sliver。"),
            new ParameterPrototype("derived_collinear_angle_tolerance_deg", "派生共线角度容差", "度", AeaParameterValueKind.Double, "派生共线候选允许的最大夹角偏差。"),
            new ParameterPrototype("derived_collinear_offset_tolerance_mm", "派生共线离线偏差容差", "mm", AeaParameterValueKind.Double, "派生共线候选允许偏离同一直线的最大距离。"),
            new ParameterPrototype("derived_collinear_min_overlap_mm", "派生共线最小重叠长度", "mm", AeaParameterValueKind.Double, "派生共线候选的最小有效重叠长度。"),
            new ParameterPrototype("derived_collinear_shared_endpoint_tolerance_mm", "派生共线共享端点容差", "mm", AeaParameterValueKind.Double, "两条边距离多近才算共享端点。"),
            new ParameterPrototype("derived_coincident_curve_deviation_tolerance_mm", "派生重合曲边偏差容差", "mm", AeaParameterValueKind.Double, "判断两条曲边是否可视为重合时允许的最大双向偏差。"),
            new ParameterPrototype("engineering_curve_fit_tolerance_mm", "工程曲线拟合容差", "mm", AeaParameterValueKind.Double, "完整曲边链在布局阶段允许的工程拟合偏差。"),
            new ParameterPrototype("manufacturing_tangent_parallel_bridge_angle_tolerance_deg", "制造重建近切平行桥接角容差", "度", AeaParameterValueKind.Double, "直线替边与相邻弧边在端点近切平行时，优先横向桥接而不是继续求交。"),
            new ParameterPrototype("weld_compensation_parallel_face_angle_tolerance_deg", "焊补近似平行面角容差", "度", AeaParameterValueKind.Double, "两侧源面法向多接近平行才算近似平行。"),
            new ParameterPrototype("weld_compensation_parallel_adjacent_dot_tolerance", "焊补平行邻边点积容差", "dot", AeaParameterValueKind.Double, "长边压短边判定平行邻边时使用的 dot 容差。"),
            new ParameterPrototype("weld_compensation_materialized_face_area_tolerance_mm2", "焊补物化面面积相等容差", "mm²", AeaParameterValueKind.Double, "比较大边压小边时，两块 materialized 面多接近算面积相等。"),
            new ParameterPrototype("weld_compensation_parallel_bundle_length_tolerance_mm", "焊补 parallel bundle 长度容差", "mm", AeaParameterValueKind.Double, "双侧都命中长边压短边时，判断 parallel bundle 长度是否近似相等。"),
            new ParameterPrototype("groove_tip_relief_depth_mm", "刀尖前帽忽略深度", "mm", AeaParameterValueKind.Double, "final groove pass 中允许忽略的刀尖前端小帽深度。"),
            new ParameterPrototype("trim_direct_adjacent_stub_min_length_mm", "直接相邻短段最小补入长度", "mm", AeaParameterValueKind.Double, "净轮廓保底补入的直接相邻短段最小长度。"),
            new ParameterPrototype("bend_short_edge_outer_perimeter_factor", "短公共边折弯资格系数", "系数", AeaParameterValueKind.Double, "按 a*x < y 且 a*x < z 规则判断公共边是否短到不具备业务折弯资格。"),
            new ParameterPrototype("preprocess_format_brep_enabled", "预处理格式化 Brep 开关", "开关", AeaParameterValueKind.Boolean, "Step 1 前是否先按 ASMU 口径格式化整件 Brep。"),
            new ParameterPrototype("preprocess_shrink_surfaces", "预处理收缩曲面开关", "开关", AeaParameterValueKind.Boolean, "格式化后是否执行 ShrinkSurfaceToEdge。"),
            new ParameterPrototype("preprocess_merge_coplanar_face_angle_tolerance_deg", "预处理合并共面角容差", "度", AeaParameterValueKind.Double, "MergeCoplanarFaces 使用的角度阈值。"),
            new ParameterPrototype("preprocess_plane_fit_tolerance_mm", "预处理平面拟合容差", "mm", AeaParameterValueKind.Double, "0 表示回退到模型容差。"),
            new ParameterPrototype("preprocess_edge_rebuild_tolerance_mm", "预处理边重建容差", "mm", AeaParameterValueKind.Double, "0 表示回退到模型容差。"),
            new ParameterPrototype("preprocess_merge_edge_tolerance_mm", "预处理边合并容差", "mm", AeaParameterValueKind.Double, "0 表示回退到 edge rebuild tolerance。")
        };

        /// <summary>
        /// The same prototype array feeds both profile pages, producing separate
        /// "profiles.debug.rhino_output.*" and "profiles.perf.rhino_output.*" items.
        /// </summary>
        private static readonly ParameterPrototype[] RhinoOutputPrototypes = new[]
        {
            new ParameterPrototype("groove_process_visualization", "刨槽过程可视化模式", "模式", AeaParameterValueKind.Choice, "控制是否输出详细刨槽过程树。", GrooveVisualizationChoices),
            new ParameterPrototype("nesting_frame_margin_mm", "排版外框边距", "mm", AeaParameterValueKind.Double, "总体排版框与内容之间的边距。"),
            new ParameterPrototype("workpiece_frame_side_padding_mm", "工件框左右留白", "mm", AeaParameterValueKind.Double, "单工件输出框左右 padding。"),
            new ParameterPrototype("workpiece_frame_bottom_padding_mm", "工件框底部留白", "mm", AeaParameterValueKind.Double, "单工件输出框底部 padding。"),
            new ParameterPrototype("part_label_forward_spacing_mm", "件号前向间距", "mm", AeaParameterValueKind.Double, "零件标注与工件主体之间的前向间隔。"),
            new ParameterPrototype("workpiece_layout_spacing_mm", "工件布局间距", "mm", AeaParameterValueKind.Double, "批量输出时工件之间的 X 向间隔。")
        };

        /// <summary>
        /// The keys weld_length_weight, bend_count_weight, beam_width and split_search_enabled also
        /// appear in MaterialPhasePrototypes. They stay distinct only because the two sections use
        /// different prefixes, labor_phase and material_phase.
        /// </summary>
        private static readonly ParameterPrototype[] LaborPhasePrototypes = new[]
        {
            new ParameterPrototype("enabled", "人工成本阶段开关", "开关", AeaParameterValueKind.Boolean, "是否启用 labor 阶段。"),
            new ParameterPrototype("weld_length_weight", "焊缝长度权重", "权重", AeaParameterValueKind.Double, "进入 labor_score 的焊缝长度系数，单位按米。"),
            new ParameterPrototype("bend_count_weight", "折弯刀数权重", "权重", AeaParameterValueKind.Double, "进入 labor_score 的折弯刀数系数。"),
            new ParameterPrototype("score_improvement_threshold", "人工成本改进门槛", "分数", AeaParameterValueKind.Double, "只有 base_labor_score 与 candidate_labor_score 的差值大于它时才接受候选。"),
            new ParameterPrototype("beam_width", "候选保留宽度", "个", AeaParameterValueKind.Integer, "每轮先计算 retained set 的前 K 个候选，但后续仍只沿最佳候选继续。"),
            new ParameterPrototype("split_search_enabled", "labor split 搜索开关", "开关", AeaParameterValueKind.Boolean, "是否允许 labor 阶段生成 split 分支。"),
            new ParameterPrototype("split_search_max_chord_candidates_per_connection", "每条连接最大 chord 候选数", "个", AeaParameterValueKind.Integer, "限制 labor split 对每条目标连接实际尝试的 chord 数。"),
            new ParameterPrototype("split_search_max_carrier_sets_per_connection_side", "每侧连接最大 carrier set 数", "组", AeaParameterValueKind.Integer, "一次 split 搜索里，每个连接侧最多尝试多少组 lineage 承载组合。"),
            new ParameterPrototype("split_search_max_host_placements_per_connection_side", "每侧连接最大宿主面数", "个", AeaParameterValueKind.Integer, "每个连接侧最终允许入围多少个可实际切割的 host placement。"),
            new ParameterPrototype("split_block_preferred_bend_margin_mm", "split 预算 preferred 边距", "mm", AeaParameterValueKind.Double, "若 chord 长度比 related block 的最大潜在可回收折弯长度短至少这段距离，则归类为 preferred。"),
            new ParameterPrototype("split_block_hard_reject_excess_mm", "split 预算 hard reject 超额", "mm", AeaParameterValueKind.Double, "若 chord 长度比 related block 的最大潜在可回收折弯长度长至少这段距离，则直接 reject。"),
            new ParameterPrototype("reconnect_closure_enabled", "split 后回接闭包开关", "开关", AeaParameterValueKind.Boolean, "seed split 成功后，是否继续做局部 reconnect 或 weld-to-bend 回接。"),
            new ParameterPrototype("reconnect_closure_max_reconnects_per_branch", "每个 split 分支最大回接次数", "次", AeaParameterValueKind.Integer, "限制单个 split branch 内可尝试的 reconnect 次数。"),
            new ParameterPrototype("branch_worker_enabled", "branch worker 开关", "开关", AeaParameterValueKind.Boolean, "是否使用 branch worker 并行评估 labor 顶层 branch compare。"),
            new ParameterPrototype("branch_worker_max_parallelism", "branch worker 最大并行度", "个", AeaParameterValueKind.Integer, "labor branch compare 同时最多运行多少个 worker。"),
            new ParameterPrototype("recursive_closure_enabled", "递归闭包开关", "开关", AeaParameterValueKind.Boolean, "split branch 是否允许多轮 closure 递归继续搜索。"),
            new ParameterPrototype("recursive_closure_max_iterations_per_branch", "每个 split 分支最大闭包轮数", "轮", AeaParameterValueKind.Integer, "限制一个 split branch 内部最多跑多少轮 closure。"),
            new ParameterPrototype("recursive_closure_max_nested_splits_per_branch", "每个 split 分支最大嵌套 split 数", "次", AeaParameterValueKind.Integer, "限制一个 split branch 内最多接受多少次新的 split。"),
            new ParameterPrototype("regroup_closure_enabled", "regroup 闭包开关", "开关", AeaParameterValueKind.Boolean, "是否启用 break 后继续 regroup 闭包搜索。"),
            new ParameterPrototype("regroup_max_break_seeds_per_iteration", "每轮最大 regroup break seed 数", "个", AeaParameterValueKind.Integer, "每轮 labor 顶层最多让多少个 break seed 进入 regroup 候选池。"),
            new ParameterPrototype("regroup_max_iterations_per_break", "每个 break seed 最大 regroup 闭包轮数", "轮", AeaParameterValueKind.Integer, "单个 regroup break seed 最多继续多少轮 closure。"),
            new ParameterPrototype("regroup_max_nested_splits_per_break", "每个 break seed 最大嵌套 split 数", "次", AeaParameterValueKind.Integer, "单个 regroup 闭包里最多允许多少次追加 split。")
        };

        /// <summary>
        /// Thirteen entries, built under "profiles.&lt;id&gt;.material_phase." for each profile.
        /// Unlike the labor list, it has no enabled switch.
        /// </summary>
        private static readonly ParameterPrototype[] MaterialPhasePrototypes = new[]
        {
            new ParameterPrototype("material_area_weight", "省料面积权重", "权重", AeaParameterValueKind.Double, "进入 gain 公式的面积收益权重。"),
            new ParameterPrototype("weld_length_weight", "省料阶段焊缝惩罚权重", "权重", AeaParameterValueKind.Double, "进入 gain 公式的新增焊缝惩罚系数。"),
            new ParameterPrototype("bend_count_weight", "省料阶段折弯刀数惩罚权重", "权重", AeaParameterValueKind.Double, "进入 gain 公式的新增折弯刀数惩罚系数。"),
            new ParameterPrototype("piece_count_weight", "新增小件惩罚权重", "权重", AeaParameterValueKind.Double, "进入 gain 公式的新增小件惩罚系数，只对新增小件扣分。"),
            new ParameterPrototype("gain_threshold", "省料收益门槛", "分数", AeaParameterValueKind.Double, "只有 gain 大于该门槛时才算真正通过收益门槛。"),
            new ParameterPrototype("beam_width", "省料候选保留宽度", "个", AeaParameterValueKind.Integer, "material 阶段 retained set 的 K 值，但后续仍只沿最佳候选继续。"),
            new ParameterPrototype("split_search_enabled", "省料 split 搜索开关", "开关", AeaParameterValueKind.Boolean, "是否允许 material 阶段生成 split_face_for_material_saving。"),
            new ParameterPrototype("split_search_max_group_candidates_per_iteration", "每轮最大入围 group 数", "组", AeaParameterValueKind.Integer, "按 GroupOpeningRatio 从高到低筛入围 group 的上限。"),
            new ParameterPrototype("split_search_max_face_candidates_per_group", "每组最大入围 face 数", "个", AeaParameterValueKind.Integer, "在每个入围 group 内，按开料率从差到好筛多少个 face 继续尝试。"),
            new ParameterPrototype("split_search_max_chord_candidates_per_face", "每个 face 最大 chord 候选数", "个", AeaParameterValueKind.Integer, "material split 对单个 face 最多尝试多少条 chord。"),
            new ParameterPrototype("semantic_normalization_area_tolerance_mm2", "语义归一化面积容差", "mm²", AeaParameterValueKind.Double, "允许 semantic normalization candidate 通过时的面积容差。"),
            new ParameterPrototype("semantic_normalization_weld_tolerance_mm", "语义归一化焊长容差", "mm", AeaParameterValueKind.Double, "允许 semantic normalization candidate 通过时的焊长容差。"),
            new ParameterPrototype("semantic_normalization_count_tolerance", "语义归一化计数容差", "个", AeaParameterValueKind.Double, "允许 semantic normalization candidate 通过时的计数类指标容差。")
        };

        /// <summary>
        /// This has to stay after every prototype and choice field. Static field initializers run
        /// in textual order, so if it moved above them, BuildPages would see null arrays,
        /// prototypes.Select would throw, and type initialization would fail.
        /// </summary>
        private static readonly IReadOnlyList<AeaParameterCatalogPage> PagesInternal = BuildPages();
    }
}
