/*
 * Adds note labels to model objects and stores the same notes as user strings on each object.
 * Options come first: a pending set from the Web bridge is used if one exists, and otherwise an
 * interactive command-line loop builds them. Targets come next, from the current selection or a
 * selection prompt. The note layer index and text height are resolved once and shared by every
 * target. For each target, the active fields are joined into a multi-line text that is placed at
 * the target's bounding-box centre, and each field is written as a user string. At the end the
 * command reports how many objects had user strings changed and how many texts were added.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ModelingCommands
{
  public class BeizhuCommand : ExpiringCommandBase
  {
    /// <summary>
    /// Layer that receives every note text; EnsureLayer looks it up by this name on each run and
    /// creates it if it is missing.
    /// </summary>
    private const string NoteLayerName = "画图匠注";
    /// <summary>
    /// Used only when the current dimension style has no text height above zero tolerance.
    /// </summary>
    private const double DefaultTextHeight = 200.0;

    public override string EnglishName => "beizhu";

    protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
    {
      if (doc == null)
      {
        return Result.Failure;
      }

      var resolveOptionsResult = TryResolveOptions(out var options);
      if (resolveOptionsResult != Result.Success)
      {
        return resolveOptionsResult;
      }

      // Passing null means no per-object layer-name override, so this checks the options as given;
      // with nothing active the command stops before any selection prompt.
      if (options.GetActiveFields(null).ToList().Count == 0)
      {
        RhinoApp.WriteLine("未勾选任何备注，命令已取消。");
        return Result.Cancel;
      }

      var collectResult = TryCollectTargets(doc, out var objects);
      if (collectResult != Result.Success)
      {
        return collectResult;
      }

      var noteLayerIndex = EnsureLayer(doc, NoteLayerName);
      var textHeight = ResolveTextHeight(doc);
      var updatedCount = 0;
      var addedCount = 0;

      foreach (var obj in objects)
      {
        if (obj == null)
        {
          continue;
        }

        // Fields are resolved per object because the colour value can be replaced by the object's
        // own layer name.
        var activeFields = ResolveActiveFieldsForTarget(doc, obj, options);
        if (activeFields.Count == 0)
        {
          continue;
        }

        // Example: two active fields give two lines, each shaped as DisplayName, a full-width
        // colon, then Value, joined with Environment.NewLine.
        var noteText = string.Join(Environment.NewLine, activeFields.Select(field => field.DisplayName + "：" + field.Value));
        if (string.IsNullOrWhiteSpace(noteText))
        {
          continue;
        }

        // Text is added only when a valid centre exists, but user strings below are applied either
        // way.
        if (TryGetObjectCenter(obj, out var center))
        {
          if (TryAddText(doc, center, noteText, noteLayerIndex, textHeight))
          {
            addedCount++;
          }
        }

        // Counts only objects whose stored values actually changed, so running again with the same
        // values adds new texts but reports zero updates.
        if (ApplyUserStrings(doc, obj, activeFields))
        {
          updatedCount++;
        }
      }

      doc.Views.Redraw();
      RhinoApp.WriteLine("备注完成：更新 {0} 个对象，添加 {1} 条文字。", updatedCount, addedCount);
      return Result.Success;
    }

    /// <summary>
    /// The override applies only when both ColorEnabled and ColorFromLayer are set; if the layer
    /// name cannot be read, null is passed just as when no override applies.
    /// </summary>
    private static List<BeizhuField> ResolveActiveFieldsForTarget(RhinoDoc doc, RhinoObject? target, BeizhuOptions options)
    {
      string? colorOverride = null;
      if (options.ColorEnabled && options.ColorFromLayer && target != null)
      {
        if (TryGetLeafLayerName(doc, target.Attributes.LayerIndex, out var leafLayer))
        {
          colorOverride = leafLayer;
        }
      }

      return options.GetActiveFields(colorOverride).ToList();
    }

    /// <summary>
    /// Uses Layer.Name rather than the full path, so a nested layer yields only its own last name
    /// segment.
    /// </summary>
    private static bool TryGetLeafLayerName(RhinoDoc doc, int layerIndex, out string layerName)
    {
      layerName = string.Empty;
      // Range check before FindIndex guards against deleted or out-of-range layer indexes.
      if (doc == null || layerIndex < 0 || layerIndex >= doc.Layers.Count)
      {
        return false;
      }

      var layer = doc.Layers.FindIndex(layerIndex);
      if (layer == null)
      {
        return false;
      }

      // Trimmed first, so a name of only spaces counts as missing.
      layerName = (layer.Name ?? string.Empty).Trim();
      return !string.IsNullOrWhiteSpace(layerName);
    }

    /// <summary>
    /// Web-prefilled options take precedence; the command-line loop runs only when none is pending.
    /// Web options with nothing ticked cancel the command.
    /// </summary>
    private static Result TryResolveOptions(out BeizhuOptions options)
    {
      if (CommandInputBridge.TryConsumeBeizhuOptions(out var pending) && pending != null)
      {
        options = pending;
        RhinoApp.WriteLine("使用 Web 预填备注参数。");

        if (!options.HasAnySelection)
        {
          RhinoApp.WriteLine("Web UI 未勾选任何备注，命令取消。");
          return Result.Cancel;
        }

        return Result.Success;
      }

      RhinoApp.WriteLine("未接收到 Web 预填参数，请在命令行中配置备注。");
      return PromptForCommandLineOptions(out options);
    }

    /// <summary>
    /// Preselected objects are used if any survive filtering; the prompt appears only when that
    /// list is empty. The Id set removes duplicates across both sources.
    /// </summary>
    private static Result TryCollectTargets(RhinoDoc doc, out List<RhinoObject> objects)
    {
      objects = new List<RhinoObject>();
      var seen = new HashSet<Guid>();

      // Unlike the prompt below, this path accepts selected objects of any geometry type; only
      // lights and grips are left out.
      var selected = doc.Objects.GetSelectedObjects(includeLights: false, includeGrips: false);
      if (selected != null)
      {
        foreach (var selectedObject in selected)
        {
          if (selectedObject == null || selectedObject.IsDeleted || seen.Contains(selectedObject.Id))
          {
            continue;
          }

          seen.Add(selectedObject.Id);
          objects.Add(selectedObject);
        }
      }

      if (objects.Count == 0)
      {
        using var getObject = new GetObject();
        getObject.SetCommandPrompt("选择需要添加备注的模型");
        // The prompt is limited to surfaces, polysurfaces, meshes, block instances and extrusions.
        getObject.GeometryFilter = ObjectType.Surface | ObjectType.Brep | ObjectType.Mesh | ObjectType.InstanceReference | ObjectType.PolysrfFilter | ObjectType.Extrusion;
        getObject.EnablePreSelect(true, true);
        getObject.EnablePostSelect(true);
        // Keeps objects already selected instead of clearing them when the user picks more.
        getObject.DeselectAllBeforePostSelect = false;
        getObject.SubObjectSelect = false;
        getObject.GroupSelect = true;

        // At least one object, no upper limit.
        var getResult = getObject.GetMultiple(1, 0);
        if (getResult == GetResult.Cancel)
        {
          return Result.Cancel;
        }

        // Any non-success result other than an explicit cancel is passed back to the caller
        // unchanged.
        var commandResult = getObject.CommandResult();
        if (commandResult != Result.Success)
        {
          return commandResult;
        }

        for (var i = 0; i < getObject.ObjectCount; i++)
        {
          var candidate = getObject.Object(i)?.Object();
          if (candidate == null || candidate.IsDeleted)
          {
            continue;
          }

          // HashSet.Add returns false for an Id already taken, which covers repeats from group
          // selection.
          if (!seen.Add(candidate.Id))
          {
            continue;
          }

          objects.Add(candidate);
        }
      }

      if (objects.Count == 0)
      {
        RhinoApp.WriteLine("未选择任何对象。");
        return Result.Cancel;
      }

      return Result.Success;
    }

    /// <summary>
    /// Tries the tight bounding box first and falls back to the loose one; an exception from either
    /// call is treated as an empty box.
    /// </summary>
    private static bool TryGetObjectCenter(RhinoObject obj, out Point3d center)
    {
      center = Point3d.Unset;
      var geometry = obj?.Geometry;
      if (geometry == null)
      {
        return false;
      }

      BoundingBox box;
      try
      {
        box = geometry.GetBoundingBox(true);
      }
      catch
      {
        box = BoundingBox.Empty;
      }

      if (!box.IsValid)
      {
        try
        {
          box = geometry.GetBoundingBox(false);
        }
        catch
        {
          box = BoundingBox.Empty;
        }
      }

      if (!box.IsValid)
      {
        return false;
      }

      center = box.Center;
      return center.IsValid;
    }

    /// <summary>
    /// Returns false without adding anything for an invalid location or blank text.
    /// </summary>
    private static bool TryAddText(RhinoDoc doc, Point3d location, string text, int layerIndex, double textHeight)
    {
      if (!location.IsValid || string.IsNullOrWhiteSpace(text))
      {
        return false;
      }

      // WorldXY moved to the centre, so the text always lies parallel to the world XY plane
      // whatever the view; MiddleCenter centres it on that point.
      var plane = Plane.WorldXY;
      plane.Origin = location;

      var textEntity = new TextEntity
      {
        Plane = plane,
        PlainText = text,
        TextHeight = textHeight,
        Justification = TextJustification.MiddleCenter
      };

      var currentStyle = doc.DimStyles?.Current;
      if (currentStyle != null)
      {
        textEntity.DimensionStyleId = currentStyle.Id;
      }

      // Only the layer is set; every other attribute keeps its default.
      var attributes = new ObjectAttributes
      {
        LayerIndex = layerIndex
      };

      var id = doc.Objects.AddText(textEntity, attributes);
      // Guid.Empty from AddText signals that the object was not added.
      return id != Guid.Empty;
    }

    /// <summary>
    /// Edits a duplicate of the attributes and commits it with ModifyAttributes only if at least
    /// one key changed, using an ordinal comparison; with no change nothing is written and false is
    /// returned.
    /// </summary>
    private static bool ApplyUserStrings(RhinoDoc doc, RhinoObject obj, IReadOnlyCollection<BeizhuField> fields)
    {
      if (obj == null || fields == null || fields.Count == 0)
      {
        return false;
      }

      var attributes = obj.Attributes?.Duplicate();
      if (attributes == null)
      {
        return false;
      }

      var changed = false;
      foreach (var field in fields)
      {
        if (!string.Equals(attributes.GetUserString(field.UserKey), field.Value, StringComparison.Ordinal))
        {
          attributes.SetUserString(field.UserKey, field.Value);
          changed = true;
        }
      }

      if (!changed)
      {
        return false;
      }

      return doc.Objects.ModifyAttributes(obj, attributes, true);
    }

    /// <summary>
    /// If adding the layer fails, the current layer index (or 0) is returned so text can still be
    /// placed.
    /// </summary>
    private static int EnsureLayer(RhinoDoc doc, string layerName)
    {
      var layer = doc.Layers.FindName(layerName);
      if (layer != null)
      {
        return layer.Index;
      }

      var newLayer = new Layer
      {
        Name = layerName
      };

      var addedIndex = doc.Layers.Add(newLayer);
      if (addedIndex >= 0)
      {
        return addedIndex;
      }

      return doc.Layers.CurrentLayerIndex >= 0 ? doc.Layers.CurrentLayerIndex : 0;
    }

    /// <summary>
    /// Follows the current dimension style's text height, so notes scale with it.
    /// </summary>
    private static double ResolveTextHeight(RhinoDoc doc)
    {
      var current = doc?.DimStyles?.Current;
      var value = current?.TextHeight ?? 0.0;
      if (value <= RhinoMath.ZeroTolerance)
      {
        value = DefaultTextHeight;
      }

      return value;
    }

    /// <summary>
    /// Each pass prints the current state, rebuilds the toggles, and waits for input. Enter
    /// finishes once at least one field is ticked. Esc, or a cancelled value prompt, returns the
    /// defaults with Cancel. colorFromLayer is never changed here and keeps its default.
    /// </summary>
    private static Result PromptForCommandLineOptions(out BeizhuOptions options)
    {
      var defaults = BeizhuOptions.CreateDefault();
      var materialThickness = defaults.Thickness;
      var thicknessEnabled = defaults.ThicknessEnabled;
      var aluminumColor = defaults.Color;
      var colorEnabled = defaults.ColorEnabled;
      var colorFromLayer = defaults.ColorFromLayer;
      var cornerLayout = defaults.Layout;
      var layoutEnabled = defaults.LayoutEnabled;
      var cornerHeight = defaults.Height;
      var heightEnabled = defaults.HeightEnabled;
      var otherNotes = defaults.Others;
      var othersEnabled = defaults.OthersEnabled;

      RhinoApp.WriteLine("命令行备注编辑：使用 Thickness/Color/Layout/Height/Others 选项切换勾选，");
      RhinoApp.WriteLine("                     使用 ThicknessValue/ColorValue/LayoutValue/HeightValue/OthersValue 修改文字内容。");

      while (true)
      {
        RhinoApp.WriteLine(string.Empty);
        RhinoApp.WriteLine("当前备注设置：");
        PrintFieldState("材料厚度", thicknessEnabled, materialThickness);
        PrintFieldState("铝板颜色", colorEnabled, aluminumColor);
        PrintFieldState("角码布局", layoutEnabled, cornerLayout);
        PrintFieldState("角码高度", heightEnabled, cornerHeight);
        PrintFieldState("其他备注", othersEnabled, otherNotes);

        // Recreated every pass so each toggle starts from the latest value.
        var thicknessToggle = new OptionToggle(thicknessEnabled, "关", "开");
        var colorToggle = new OptionToggle(colorEnabled, "关", "开");
        var layoutToggle = new OptionToggle(layoutEnabled, "关", "开");
        var heightToggle = new OptionToggle(heightEnabled, "关", "开");
        var othersToggle = new OptionToggle(othersEnabled, "关", "开");

        using var getOption = new GetOption();
        getOption.SetCommandPrompt("设置备注参数（回车完成，Esc 取消）");
        getOption.AcceptNothing(true);
        getOption.AddOptionToggle("Thickness", ref thicknessToggle);
        getOption.AddOptionToggle("Color", ref colorToggle);
        getOption.AddOptionToggle("Layout", ref layoutToggle);
        getOption.AddOptionToggle("Height", ref heightToggle);
        getOption.AddOptionToggle("Others", ref othersToggle);
        var thicknessValueIndex = getOption.AddOption("ThicknessValue");
        var colorValueIndex = getOption.AddOption("ColorValue");
        var layoutValueIndex = getOption.AddOption("LayoutValue");
        var heightValueIndex = getOption.AddOption("HeightValue");
        var othersValueIndex = getOption.AddOption("OthersValue");

        var result = getOption.Get();
        CommandLineOption? selectedOption = null;
        if (result == GetResult.Option)
        {
          selectedOption = getOption.Option();
        }

        if (result == GetResult.Cancel)
        {
          options = defaults;
          return Result.Cancel;
        }

        // Read back after every non-cancel result, so clicking a toggle updates the state and the
        // loop prints it again.
        thicknessEnabled = thicknessToggle.CurrentValue;
        colorEnabled = colorToggle.CurrentValue;
        layoutEnabled = layoutToggle.CurrentValue;
        heightEnabled = heightToggle.CurrentValue;
        othersEnabled = othersToggle.CurrentValue;

        if (result == GetResult.Nothing)
        {
          // Enter with nothing ticked does not finish; the loop continues.
          if (!HasAnySelection(thicknessEnabled, colorEnabled, layoutEnabled, heightEnabled, othersEnabled))
          {
            RhinoApp.WriteLine("至少需要勾选一个备注，请继续设置。");
            continue;
          }

          options = new BeizhuOptions(
            materialThickness,
            thicknessEnabled,
            aluminumColor,
            colorEnabled,
            colorFromLayer,
            cornerLayout,
            layoutEnabled,
            cornerHeight,
            heightEnabled,
            otherNotes,
            othersEnabled);
          RhinoApp.WriteLine("使用命令行备注配置。");
          return Result.Success;
        }

        // Value options are matched by the indexes AddOption returned on this pass.
        if (result == GetResult.Option && selectedOption != null)
        {
          if (selectedOption.Index == thicknessValueIndex)
          {
            var thicknessResult = PromptForFieldValue("材料厚度", materialThickness, out var updatedThickness);
            if (thicknessResult != Result.Success)
            {
              options = defaults;
              return Result.Cancel;
            }

            materialThickness = updatedThickness;
          }
          else if (selectedOption.Index == colorValueIndex)
          {
            var colorResult = PromptForFieldValue("铝板颜色", aluminumColor, out var updatedColor);
            if (colorResult != Result.Success)
            {
              options = defaults;
              return Result.Cancel;
            }

            aluminumColor = updatedColor;
          }
          else if (selectedOption.Index == layoutValueIndex)
          {
            var layoutResult = PromptForFieldValue("角码布局", cornerLayout, out var updatedLayout);
            if (layoutResult != Result.Success)
            {
              options = defaults;
              return Result.Cancel;
            }

            cornerLayout = updatedLayout;
          }
          else if (selectedOption.Index == heightValueIndex)
          {
            var heightResult = PromptForFieldValue("角码高度", cornerHeight, out var updatedHeight);
            if (heightResult != Result.Success)
            {
              options = defaults;
              return Result.Cancel;
            }

            cornerHeight = updatedHeight;
          }
          else if (selectedOption.Index == othersValueIndex)
          {
            var othersResult = PromptForFieldValue("其他备注", otherNotes, out var updatedOthers);
            if (othersResult != Result.Success)
            {
              options = defaults;
              return Result.Cancel;
            }

            otherNotes = updatedOthers;
          }
        }
      }
    }

    /// <summary>
    /// Enter keeps the current value; any result other than a typed string, such as Esc, returns
    /// Cancel. A default is offered only when the current value is not blank.
    /// </summary>
    private static Result PromptForFieldValue(string displayName, string currentValue, out string updatedValue)
    {
      using var getString = new GetString();
      getString.SetCommandPrompt("输入" + displayName + "内容（回车保留当前值）");
      getString.AcceptNothing(true);
      if (!string.IsNullOrWhiteSpace(currentValue))
      {
        getString.SetDefaultString(currentValue);
      }

      var getResult = getString.Get();
      if (getResult == GetResult.Nothing)
      {
        updatedValue = currentValue;
        return Result.Success;
      }

      if (getResult != GetResult.String)
      {
        updatedValue = currentValue;
        return Result.Cancel;
      }

      // A null string result is stored as empty.
      updatedValue = getString.StringResult() ?? string.Empty;
      return Result.Success;
    }

    private static void PrintFieldState(string displayName, bool enabled, string value)
    {
      var mark = enabled ? "[✓]" : "[ ]";
      // Blank values are shown with a placeholder so empty fields stay visible.
      var normalized = string.IsNullOrWhiteSpace(value) ? "(空)" : value;
      RhinoApp.WriteLine("{0} {1}：{2}", mark, displayName, normalized);
    }

    /// <summary>
    /// True as soon as any flag is true; null or empty input gives false.
    /// </summary>
    private static bool HasAnySelection(params bool[] selections)
    {
      if (selections == null || selections.Length == 0)
      {
        return false;
      }

      foreach (var item in selections)
      {
        if (item)
        {
          return true;
        }
      }

      return false;
    }
  }
}
