/*
 * Builds one editable row of an Eto settings panel for a single catalog parameter and writes the
 * edited value back into a JSON settings tree. The constructor picks a check box, drop-down or
 * text box from the item's ValueKind, fills it from the snapshot value at the item's Path, and
 * lays it out beside the parameter name, description and unit. TryApply later reads the same
 * control, validates it for that kind, and stores it through AeaRemoteSettingsStore.SetValue. Only
 * the control for the item's kind is created, so the other two fields stay null and TryApply
 * null-checks each one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Newtonsoft.Json.Linq;

namespace ModelingCommands
{
  internal sealed class AeaSettingRowEditor
  {
    private static readonly Color CardBackground = Color.FromArgb(38, 43, 52);
    private static readonly Color CardMutedBackground = Color.FromArgb(44, 49, 59);
    private static readonly Color TextPrimary = Colors.White;
    private static readonly Color TextSecondary = Color.FromArgb(189, 195, 204);
    private static readonly Color UnitText = Color.FromArgb(214, 220, 228);
    /// <summary>
    /// Exactly one of these three fields is set per instance; Integer, Double and every kind
    /// without its own case share textBox.
    /// </summary>
    private readonly TextBox textBox;
    private readonly CheckBox checkBox;
    private readonly DropDown dropDown;

    internal AeaSettingRowEditor(AeaParameterCatalogItem item, AeaRemoteSettingsSnapshot snapshot)
    {
      Item = item ?? throw new ArgumentNullException(nameof(item));
      // The snapshot is only read here to seed the control and is not kept, so later snapshot
      // changes do not reach the row.
      if (snapshot == null)
      {
        throw new ArgumentNullException(nameof(snapshot));
      }

      Control editor;
      switch (item.ValueKind)
      {
        case AeaParameterValueKind.Boolean:
          checkBox = new CheckBox
          {
            Text = "启用",
            ThreeState = false,
            Checked = ReadBoolean(snapshot, item.Path)
          };
          editor = checkBox;
          break;
        case AeaParameterValueKind.Choice:
          dropDown = new DropDown
          {
            Width = 220,
            DataStore = item.Choices
              .Select(choice => new ListItem { Key = choice.Value, Text = choice.LabelCn })
              .ToList()
          };
          // The stored value is matched to a choice key ignoring case, so a stored "fast" selects
          // key "Fast"; with no match the first choice is selected, and with no choices nothing is
          // selected, which TryApply then rejects.
          string selectedValue = ReadString(snapshot, item.Path);
          ListItem matchedItem = EnumerateDropDownItems(dropDown)
            .FirstOrDefault(option => string.Equals(option.Key, selectedValue, StringComparison.OrdinalIgnoreCase));
          if (matchedItem != null)
          {
            dropDown.SelectedKey = matchedItem.Key;
          }
          else if (EnumerateDropDownItems(dropDown).Any())
          {
            dropDown.SelectedIndex = 0;
          }

          editor = dropDown;
          break;
        default:
          // Integer and Double kinds land here, and ReadText formats their numbers with the
          // invariant culture.
          textBox = new TextBox { Width = 220, Text = ReadText(snapshot, item) };
          editor = textBox;
          break;
      }

      var label = new Label
      {
        Text = item.NameCn,
        Font = new Font(SystemFont.Bold, 11),
        TextColor = TextPrimary
      };
      var description = new Label
      {
        Text = item.DescriptionCn,
        TextColor = TextSecondary,
        Wrap = WrapMode.Word
      };
      var labels = new DynamicLayout
      {
        DefaultSpacing = new Size(0, 4),
        Padding = new Padding(0)
      };
      labels.AddRow(label);
      labels.AddRow(description);
      var unitLabel = new Label
      {
        Text = string.IsNullOrWhiteSpace(item.Unit) ? "-" : item.Unit,
        TextColor = UnitText,
        VerticalAlignment = VerticalAlignment.Top
      };
      var unitCard = new Panel
      {
        BackgroundColor = CardMutedBackground,
        Content = new DynamicLayout
        {
          Padding = new Padding(10, 6),
          DefaultSpacing = Size.Empty,
          Rows = { unitLabel }
        }
      };
      var editorLayout = new DynamicLayout
      {
        DefaultSpacing = new Size(10, 8),
        Padding = new Padding(0)
      };
      editorLayout.AddRow(editor, unitCard);

      var root = new TableLayout
      {
        Spacing = new Size(18, 8),
        Padding = new Padding(12)
      };
      // The label column scales with the row width while the editor column keeps its natural
      // width.
      root.Rows.Add(new TableRow(
        new TableCell(labels, true),
        new TableCell(editorLayout, false)) { ScaleHeight = false });

      View = new Panel
      {
        BackgroundColor = CardBackground,
        Content = root
      };
    }

    internal AeaParameterCatalogItem Item { get; }

    internal Control View { get; }

    /// <summary>
    /// Returns true after writing the value at Item.Path into root; on false, error holds a message
    /// that starts with the parameter name. Parse or selection failures return before SetValue is
    /// called, and exceptions thrown while writing are caught and reported through error.
    /// </summary>
    internal bool TryApply(JObject root, out string error)
    {
      error = string.Empty;

      try
      {
        switch (Item.ValueKind)
        {
          case AeaParameterValueKind.Boolean:
            // An unchecked box or a null Checked state is stored as false.
            AeaRemoteSettingsStore.SetValue(root, Item.Path, checkBox?.Checked ?? false);
            return true;
          case AeaParameterValueKind.Integer:
            if (!TryParseInt(textBox == null ? string.Empty : textBox.Text, out var intValue))
            {
              error = Item.NameCn + " 不是有效整数。";
              return false;
            }

            AeaRemoteSettingsStore.SetValue(root, Item.Path, intValue);
            return true;
          case AeaParameterValueKind.Double:
            if (!TryParseDouble(textBox == null ? string.Empty : textBox.Text, out var doubleValue))
            {
              error = Item.NameCn + " 不是有效数字。";
              return false;
            }

            AeaRemoteSettingsStore.SetValue(root, Item.Path, doubleValue);
            return true;
          case AeaParameterValueKind.Choice:
            // A missing or blank key counts as no selection.
            string selectedKey = dropDown == null ? string.Empty : dropDown.SelectedKey ?? string.Empty;
            if (string.IsNullOrWhiteSpace(selectedKey))
            {
              error = Item.NameCn + " 尚未选择。";
              return false;
            }

            AeaRemoteSettingsStore.SetValue(root, Item.Path, selectedKey);
            return true;
          default:
            // Text kinds are stored as typed, and an empty string is accepted.
            AeaRemoteSettingsStore.SetValue(root, Item.Path, textBox == null ? string.Empty : textBox.Text ?? string.Empty);
            return true;
        }
      }
      catch (Exception ex)
      {
        error = Item.NameCn + " 保存失败: " + ex.Message;
        return false;
      }
    }

    private static IEnumerable<ListItem> EnumerateDropDownItems(DropDown dropDown)
    {
      // Items are cast to ListItem, which holds for the list the constructor assigns to DataStore.
      var items = dropDown?.DataStore as System.Collections.IEnumerable;
      return items == null ? Enumerable.Empty<ListItem>() : items.Cast<ListItem>();
    }

    /// <summary>
    /// A missing value reads as false; a non-boolean token such as the string "True" is parsed from
    /// its text, and unparseable text also gives false.
    /// </summary>
    private static bool ReadBoolean(AeaRemoteSettingsSnapshot snapshot, string path)
    {
      JToken value = AeaRemoteSettingsStore.GetValue(snapshot, path);
      if (value == null)
      {
        return false;
      }

      if (value.Type == JTokenType.Boolean)
      {
        return value.Value<bool>();
      }

      bool parsed;
      return bool.TryParse(value.ToString(), out parsed) && parsed;
    }

    private static string ReadString(AeaRemoteSettingsSnapshot snapshot, string path)
    {
      JToken value = AeaRemoteSettingsStore.GetValue(snapshot, path);
      return value == null ? string.Empty : value.ToString();
    }

    private static string ReadText(AeaRemoteSettingsSnapshot snapshot, AeaParameterCatalogItem item)
    {
      JToken value = AeaRemoteSettingsStore.GetValue(snapshot, item.Path);
      if (value == null)
      {
        return string.Empty;
      }

      // An integer token is shown without culture separators, so 1200 stays "1200".
      if (item.ValueKind == AeaParameterValueKind.Integer && value.Type == JTokenType.Integer)
      {
        return value.Value<int>().ToString(CultureInfo.InvariantCulture);
      }

      if (item.ValueKind == AeaParameterValueKind.Double
        && (value.Type == JTokenType.Float || value.Type == JTokenType.Integer))
      {
        // G17 keeps every digit needed to read the number back unchanged, e.g. 0.1 shows as
        // 0.10000000000000001.
        return value.Value<double>().ToString("G17", CultureInfo.InvariantCulture);
      }

      // Any other mix of kind and token type falls back to the token's own text.
      return value.ToString();
    }

    private static bool TryParseInt(string rawValue, out int value)
    {
      value = 0;
      if (string.IsNullOrWhiteSpace(rawValue))
      {
        return false;
      }

      // The invariant culture is tried first, then the current culture, so text typed in the
      // user's local format still parses.
      return int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)
        || int.TryParse(rawValue, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
    }

    private static bool TryParseDouble(string rawValue, out double value)
    {
      value = 0.0;
      if (string.IsNullOrWhiteSpace(rawValue))
      {
        return false;
      }

      // Float style alone rejects "1,5" in the invariant culture; the current-culture retry allows
      // group separators, so "1,5" gives 1.5 where the comma is the decimal mark but 15 where it
      // groups thousands.
      return double.TryParse(rawValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        || double.TryParse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out value);
    }
  }
}
