/*
 * Passes one-shot values from callers to commands and keeps three groups of remembered settings.
 * Each Set method stores a pending value under SyncRoot, and the matching TryConsume method reads
 * it and clears it, so a value applies to one consuming run only. The axonometric view values, the
 * TextDot double-click flag and the Bianhao click separators are global instead. They are loaded
 * lazily from small key=value .ini files under the user's application data folder the first time
 * they are read or set. Each change rewrites the whole file. The pending values are not persisted.
 */
using ModelingCommands.Seam;

namespace ModelingCommands.Web;

internal static class CommandInputBridge
{
    /// <summary>
    /// Guards both the pending and the global fields. The Save methods run while it is held when
    /// called from the setters, so file writes from those paths do not overlap.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// For each pending field, null means nothing has been set since the last consume.
    /// </summary>
    private static string? _pendingBianhaoPrefix;
    private static BianhaoClickOptions? _pendingBianhaoClickOptions;
    /// <summary>
    /// Unlike the pending fields, these survive consumption. They start at
    /// DefaultBianhaoClickSeparator and are replaced by the settings file or by the setters.
    /// </summary>
    private static string _globalBianhaoClickPrefixToNumberSeparator = DefaultBianhaoClickSeparator;
    private static string _globalBianhaoClickNumberToSuffixSeparator = DefaultBianhaoClickSeparator;
    private static string? _pendingJiaGongTuDistance;
    private static string? _pendingJiaGongTuDimStyle;
    private static bool? _pendingJiaGongTuSkipEmpty;
    private static bool? _pendingJiaGongTuInPlace;
    private static bool? _pendingJiaGongTuApplyCommonNotes;
    private static bool? _pendingJiaGongTuThicknessLines;
    private static bool? _pendingJiaGongTuForceFlattenZ0;
    private static BeizhuOptions? _pendingBeizhuOptions;
    private static JiaGongTuNoteOptions? _pendingJiaGongTuNotes;

    /// <summary>
    /// The ModelingCommands folder may not exist yet. The Save methods create it before writing,
    /// and the loaders treat a missing file as "keep defaults".
    /// </summary>
    private static string AxonSettingsFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ModelingCommands",
            "JiaGongTu_AxonSettings.ini");

    private static string TextDotEditorSettingsFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ModelingCommands",
            "TextDotEditorSettings.ini");

    private static string BianhaoClickSettingsFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ModelingCommands",
            "BianhaoClickSettings.ini");

    /// <summary>
    /// Set after the first load attempt even when the file is missing or unreadable, so the file is
    /// read at most once per process.
    /// </summary>
    private static bool _axonSettingsLoaded;
    /// <summary>
    /// These defaults apply when the file is absent or a key is missing or fails to parse.
    /// </summary>
    private const double DefaultAxonAzimuthDeg = 45.0;
    private const double DefaultAxonPitchDeg = 35.26438968;
    private const double DefaultAxonScaleFactor = 0.6;
    private static double _globalAxonAzimuthDeg = DefaultAxonAzimuthDeg;
    private static double _globalAxonPitchDeg = DefaultAxonPitchDeg;
    private static double _globalAxonScaleFactor = DefaultAxonScaleFactor;

    /// <summary>
    /// Double-checked load. The first flag test skips the lock once loading is done, and the second
    /// test inside the lock stops a second thread from reading the file again.
    /// </summary>
    private static void EnsureAxonSettingsLoaded()
    {
        if (_axonSettingsLoaded)
            return;

        lock (SyncRoot)
        {
            if (_axonSettingsLoaded)
                return;

            try
            {
                var path = AxonSettingsFilePath;
                if (File.Exists(path))
                {
                    // Blank lines, lines starting with '#', and lines whose '=' is missing or
                    // first are skipped. Unknown keys are ignored, and a repeated key is
                    // overwritten by its later line. For example, "PitchDeg = 30" gives key
                    // "PitchDeg" and value 30.
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        if (string.IsNullOrWhiteSpace(raw))
                            continue;
                        var line = raw.Trim();
                        if (line.StartsWith("#", StringComparison.Ordinal))
                            continue;
                        var idx = line.IndexOf('=');
                        if (idx <= 0)
                            continue;
                        var key = line[..idx].Trim();
                        var valText = line[(idx + 1)..].Trim();
                        // The invariant culture makes "0.6" parse the same on every locale and
                        // matches the "G" invariant format used by SaveAxonSettings. A value that
                        // does not parse leaves that setting unchanged.
                        if (!double.TryParse(valText, System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out var value))
                        {
                            continue;
                        }

                        // Keys here are matched case-sensitively, unlike the other two loaders,
                        // which ignore case.
                        switch (key)
                        {
                            case "AzimuthDeg":
                                _globalAxonAzimuthDeg = value;
                                break;
                            case "PitchDeg":
                                _globalAxonPitchDeg = value;
                                break;
                            case "ScaleFactor":
                                _globalAxonScaleFactor = value;
                                break;
                        }
                    }
                }
            }
            catch
            {
                // ignore malformed settings
            }

            // Reached after an exception too. Values parsed before the failure are kept and no
            // retry happens.
            _axonSettingsLoaded = true;
        }
    }

    /// <summary>
    /// Writes a header plus the three current values in invariant "G" form, which
    /// EnsureAxonSettingsLoaded reads back. Errors are swallowed, so the in-memory values still
    /// change when the write fails.
    /// </summary>
    private static void SaveAxonSettings()
    {
        try
        {
            var path = AxonSettingsFilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // WriteAllLines replaces the file, so hand-added lines or unknown keys are lost on
            // each save.
            File.WriteAllLines(
                path,
                new[]
                {
                    "# ModelingCommands JiaGongTu axonometric settings",
                    "AzimuthDeg=" + _globalAxonAzimuthDeg.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
                    "PitchDeg=" + _globalAxonPitchDeg.ToString("G", System.Globalization.CultureInfo.InvariantCulture),
                    "ScaleFactor=" + _globalAxonScaleFactor.ToString("G", System.Globalization.CultureInfo.InvariantCulture)
                });
        }
        catch
        {
            // ignore persistence failures
        }
    }

    /// <summary>
    /// Only DoubleClickEditEnabled is read, and its key is matched ignoring case. The value may be
    /// true or false in any case, or "1" or "0". Any other value leaves the current flag unchanged.
    /// </summary>
    private static void EnsureTextDotEditorSettingsLoaded()
    {
        if (_textDotDoubleClickSettingLoaded)
            return;

        lock (SyncRoot)
        {
            if (_textDotDoubleClickSettingLoaded)
                return;

            try
            {
                var path = TextDotEditorSettingsFilePath;
                if (File.Exists(path))
                {
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        if (string.IsNullOrWhiteSpace(raw))
                            continue;
                        var line = raw.Trim();
                        if (line.StartsWith("#", StringComparison.Ordinal))
                            continue;
                        var idx = line.IndexOf('=');
                        if (idx <= 0)
                            continue;
                        var key = line[..idx].Trim();
                        var valText = line[(idx + 1)..].Trim();

                        // A later duplicate key overrides an earlier one, since lines are applied
                        // in order.
                        if (string.Equals(key, "DoubleClickEditEnabled", StringComparison.OrdinalIgnoreCase))
                        {
                            if (bool.TryParse(valText, out var flag))
                            {
                                _textDotDoubleClickEditEnabled = flag;
                            }
                            else if (string.Equals(valText, "1", StringComparison.OrdinalIgnoreCase))
                            {
                                _textDotDoubleClickEditEnabled = true;
                            }
                            else if (string.Equals(valText, "0", StringComparison.OrdinalIgnoreCase))
                            {
                                _textDotDoubleClickEditEnabled = false;
                            }
                        }
                    }
                }
            }
            catch
            {
                // ignore malformed settings
            }

            _textDotDoubleClickSettingLoaded = true;
        }
    }

    private static void SaveTextDotEditorSettings()
    {
        try
        {
            var path = TextDotEditorSettingsFilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllLines(
                path,
                new[]
                {
                    "# ModelingCommands TextDot editor settings",
                    "DoubleClickEditEnabled=" + (_textDotDoubleClickEditEnabled ? "true" : "false")
                });
        }
        catch
        {
            // ignore persistence failures
        }
    }

    /// <summary>
    /// Separators are stored verbatim, so unlike the other loaders the value after '=' is not
    /// trimmed.
    /// </summary>
    private static void EnsureBianhaoClickSettingsLoaded()
    {
        if (_bianhaoClickSettingsLoaded)
            return;

        lock (SyncRoot)
        {
            if (_bianhaoClickSettingsLoaded)
                return;

            try
            {
                var path = BianhaoClickSettingsFilePath;
                if (File.Exists(path))
                {
                    foreach (var raw in File.ReadAllLines(path))
                    {
                        if (string.IsNullOrWhiteSpace(raw))
                            continue;
                        // The trimmed copy is used only for the '#' test. The '=' position, key
                        // and value all come from the raw line, so "PrefixToNumberSeparator= _ "
                        // yields the separator " _ " with its spaces.
                        var line = raw.TrimStart();
                        if (line.StartsWith("#", StringComparison.Ordinal))
                            continue;
                        var idx = raw.IndexOf('=');
                        // A line such as "   =x" passes this test because the '=' is at index 3.
                        // Its key then trims to "" and matches neither setting, so it is ignored.
                        if (idx <= 0)
                            continue;
                        var key = raw[..idx].Trim();
                        // An empty value after '=' gives an empty separator, meaning no separator,
                        // not the default.
                        var valText = raw[(idx + 1)..];
                        if (string.Equals(key, "PrefixToNumberSeparator", StringComparison.OrdinalIgnoreCase))
                        {
                            _globalBianhaoClickPrefixToNumberSeparator = valText;
                        }
                        else if (string.Equals(key, "NumberToSuffixSeparator", StringComparison.OrdinalIgnoreCase))
                        {
                            _globalBianhaoClickNumberToSuffixSeparator = valText;
                        }
                    }
                }
            }
            catch
            {
                // ignore malformed settings
            }

            _bianhaoClickSettingsLoaded = true;
        }
    }

    /// <summary>
    /// Writes the separators exactly as held, so leading and trailing spaces survive a save and
    /// load.
    /// </summary>
    private static void SaveBianhaoClickSettings()
    {
        try
        {
            var path = BianhaoClickSettingsFilePath;
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            File.WriteAllLines(
                path,
                new[]
                {
                    "# ModelingCommands Bianhao Click settings",
                    "PrefixToNumberSeparator=" + _globalBianhaoClickPrefixToNumberSeparator,
                    "NumberToSuffixSeparator=" + _globalBianhaoClickNumberToSuffixSeparator
                });
        }
        catch
        {
            // ignore persistence failures
        }
    }

    /// <summary>
    /// EnsureBianhaoClickSettingsLoaded runs first, so the first caller sees file values, or "-"
    /// for each separator when the file has none.
    /// </summary>
    public static (string PrefixToNumberSeparator, string NumberToSuffixSeparator) GetBianhaoClickSettings()
    {
        EnsureBianhaoClickSettingsLoaded();
        lock (SyncRoot)
        {
            return (_globalBianhaoClickPrefixToNumberSeparator, _globalBianhaoClickNumberToSuffixSeparator);
        }
    }

    /// <summary>
    /// Null becomes an empty separator rather than restoring the default. Both values are saved
    /// immediately, inside the lock.
    /// </summary>
    public static void SetBianhaoClickSeparators(string? prefixToNumberSeparator, string? numberToSuffixSeparator)
    {
        EnsureBianhaoClickSettingsLoaded();
        lock (SyncRoot)
        {
            _globalBianhaoClickPrefixToNumberSeparator = prefixToNumberSeparator ?? string.Empty;
            _globalBianhaoClickNumberToSuffixSeparator = numberToSuffixSeparator ?? string.Empty;
            SaveBianhaoClickSettings();
        }
    }

    public static (double AzimuthDeg, double PitchDeg, double ScaleFactor) GetJiaGongTuAxonSettings()
    {
        EnsureAxonSettingsLoaded();
        lock (SyncRoot)
        {
            return (_globalAxonAzimuthDeg, _globalAxonPitchDeg, _globalAxonScaleFactor);
        }
    }

    /// <summary>
    /// Each argument applies on its own. Null, NaN or infinity leaves that value unchanged, and any
    /// finite number is taken as is. The file is rewritten even when no value changed.
    /// </summary>
    public static void SetJiaGongTuAxonSettings(double? azimuthDeg, double? pitchDeg, double? scaleFactor)
    {
        EnsureAxonSettingsLoaded();
        lock (SyncRoot)
        {
            if (azimuthDeg.HasValue && !double.IsNaN(azimuthDeg.Value) && !double.IsInfinity(azimuthDeg.Value))
            {
                _globalAxonAzimuthDeg = azimuthDeg.Value;
            }

            if (pitchDeg.HasValue && !double.IsNaN(pitchDeg.Value) && !double.IsInfinity(pitchDeg.Value))
            {
                _globalAxonPitchDeg = pitchDeg.Value;
            }

            if (scaleFactor.HasValue && !double.IsNaN(scaleFactor.Value) && !double.IsInfinity(scaleFactor.Value))
            {
                _globalAxonScaleFactor = scaleFactor.Value;
            }

            SaveAxonSettings();
        }
    }

    /// <summary>
    /// Normalize trims the value, and whitespace-only input becomes empty, which
    /// TryConsumeBianhaoPrefix reports as nothing pending.
    /// </summary>
    public static void SetBianhaoPrefix(string? value)
    {
        lock (SyncRoot)
        {
            _pendingBianhaoPrefix = Normalize(value);
        }
    }

    /// <summary>
    /// Besides queuing the options for one run, this copies their separators into the global values
    /// and persists them, so the last separators given become the defaults. Null clears the pending
    /// options but leaves the globals and the file untouched. The options object is stored as
    /// given, not cloned.
    /// </summary>
    public static void SetBianhaoClickOptions(BianhaoClickOptions? options)
    {
        EnsureBianhaoClickSettingsLoaded();
        lock (SyncRoot)
        {
            _pendingBianhaoClickOptions = options;
            if (options is not null)
            {
                _globalBianhaoClickPrefixToNumberSeparator = options.PrefixToNumberSeparator;
                _globalBianhaoClickNumberToSuffixSeparator = options.NumberToSuffixSeparator;
                SaveBianhaoClickSettings();
            }
        }
    }

    /// <summary>
    /// The pending value is cleared even when false is returned. Value is then "", never null.
    /// </summary>
    public static bool TryConsumeBianhaoPrefix(out string value)
    {
        lock (SyncRoot)
        {
            value = _pendingBianhaoPrefix ?? string.Empty;
            _pendingBianhaoPrefix = null;
            return !string.IsNullOrWhiteSpace(value);
        }
    }

    /// <summary>
    /// Returns false when no options were pending or their Prefix is blank. In the blank case the
    /// out value may still be the non-null options, and the pending slot is cleared either way.
    /// </summary>
    public static bool TryConsumeBianhaoClickOptions(out BianhaoClickOptions? options)
    {
        lock (SyncRoot)
        {
            options = _pendingBianhaoClickOptions;
            _pendingBianhaoClickOptions = null;
            return options is not null && !string.IsNullOrWhiteSpace(options.Prefix);
        }
    }

    public static void SetJiaGongTuDistance(string? value)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuDistance = Normalize(value);
        }
    }

    /// <summary>
    /// Same consume pattern as the prefix: cleared on every call, with "" when nothing was pending.
    /// </summary>
    public static bool TryConsumeJiaGongTuDistance(out string value)
    {
        lock (SyncRoot)
        {
            value = _pendingJiaGongTuDistance ?? string.Empty;
            _pendingJiaGongTuDistance = null;
            return !string.IsNullOrWhiteSpace(value);
        }
    }

    public static void SetJiaGongTuDimStyle(string? value)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuDimStyle = Normalize(value);
        }
    }

    /// <summary>
    /// Unlike the distance, the out value here is null when nothing was pending.
    /// </summary>
    public static bool TryConsumeJiaGongTuDimStyle(out string? value)
    {
        lock (SyncRoot)
        {
            value = _pendingJiaGongTuDimStyle;
            _pendingJiaGongTuDimStyle = null;
            return !string.IsNullOrWhiteSpace(value);
        }
    }

    public static void SetJiaGongTuInPlace(bool value)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuInPlace = value;
        }
    }

    /// <summary>
    /// Returns true even when nothing was set and reports true in that case, so callers cannot tell
    /// an explicit true from no input. The same holds for the ApplyCommonNotes, ThicknessLines and
    /// ForceFlattenZ0 pairs below.
    /// </summary>
    public static bool TryConsumeJiaGongTuInPlace(out bool value)
    {
        lock (SyncRoot)
        {
            value = _pendingJiaGongTuInPlace ?? true;
            _pendingJiaGongTuInPlace = null;
            return true;
        }
    }

    public static void SetJiaGongTuApplyCommonNotes(bool value)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuApplyCommonNotes = value;
        }
    }

    /// <summary>
    /// Defaults to true when unset and clears the pending value.
    /// </summary>
    public static bool TryConsumeJiaGongTuApplyCommonNotes(out bool value)
    {
        lock (SyncRoot)
        {
            value = _pendingJiaGongTuApplyCommonNotes ?? true;
            _pendingJiaGongTuApplyCommonNotes = null;
            return true;
        }
    }

    public static void SetJiaGongTuThicknessLines(bool value)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuThicknessLines = value;
        }
    }

    /// <summary>
    /// Defaults to true when unset and clears the pending value.
    /// </summary>
    public static bool TryConsumeJiaGongTuThicknessLines(out bool value)
    {
        lock (SyncRoot)
        {
            value = _pendingJiaGongTuThicknessLines ?? true;
            _pendingJiaGongTuThicknessLines = null;
            return true;
        }
    }

    public static void SetJiaGongTuForceFlattenZ0(bool value)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuForceFlattenZ0 = value;
        }
    }

    /// <summary>
    /// Defaults to true when unset and clears the pending value.
    /// </summary>
    public static bool TryConsumeJiaGongTuForceFlattenZ0(out bool value)
    {
        lock (SyncRoot)
        {
            value = _pendingJiaGongTuForceFlattenZ0 ?? true;
            _pendingJiaGongTuForceFlattenZ0 = null;
            return true;
        }
    }

    /// <summary>
    /// A null argument is ignored and does not clear options already pending. A clone is stored, so
    /// later edits by the caller do not reach the pending copy.
    /// </summary>
    public static void SetBeizhuOptions(BeizhuOptions? options)
    {
        if (options is null)
        {
            return;
        }

        lock (SyncRoot)
        {
            _pendingBeizhuOptions = options.Clone();
        }
    }

    public static bool TryConsumeBeizhuOptions(out BeizhuOptions? options)
    {
        lock (SyncRoot)
        {
            // Hands out another clone, so the consumer gets its own instance.
            options = _pendingBeizhuOptions?.Clone();
            _pendingBeizhuOptions = null;
            return options is not null;
        }
    }

    /// <summary>
    /// Same clone-on-set rule as SetBeizhuOptions. Null leaves any earlier pending notes in place.
    /// </summary>
    public static void SetJiaGongTuNotes(JiaGongTuNoteOptions? options)
    {
        if (options is null)
        {
            return;
        }

        lock (SyncRoot)
        {
            _pendingJiaGongTuNotes = options.Clone();
        }
    }

    public static bool TryConsumeJiaGongTuNotes(out JiaGongTuNoteOptions? options)
    {
        lock (SyncRoot)
        {
            // Hands out another clone, so the consumer gets its own instance.
            options = _pendingJiaGongTuNotes?.Clone();
            _pendingJiaGongTuNotes = null;
            return options is not null;
        }
    }

    /// <summary>
    /// Unlike the Beizhu and note options, this is kept by reference without cloning. Null is
    /// ignored rather than clearing.
    /// </summary>
    public static void SetSeamOptions(SeamWorkflowOptions? options)
    {
        if (options == null) return;
        lock (SyncRoot)
        {
            _pendingSeamOptions = options;
        }
    }

    public static bool TryConsumeSeamOptions(out SeamWorkflowOptions? options)
    {
        lock (SyncRoot)
        {
            options = _pendingSeamOptions;
            _pendingSeamOptions = null;
            return options != null;
        }
    }

    /// <summary>
    /// Pending slots used by the Seam, Zidong and Jiandan methods above and below. Null means not
    /// set.
    /// </summary>
    private static SeamWorkflowOptions? _pendingSeamOptions;
    private static bool? _pendingZidongAutoDetect;
    private static double? _pendingZidongLeastLength;
    private static double? _pendingJiandanHeight;

    public static void SetJiandanHeight(double height)
    {
        lock (SyncRoot)
        {
            _pendingJiandanHeight = height;
        }
    }

    public static void SetZidongAutoDetect(bool autoDetect)
    {
        lock (SyncRoot)
        {
            _pendingZidongAutoDetect = autoDetect;
        }
    }

    /// <summary>
    /// Shares the auto-detect slot, so setting trim-only overwrites a pending auto-detect value and
    /// the reverse.
    /// </summary>
    public static void SetZidongTrimOnly(bool trimOnly) => SetZidongAutoDetect(trimOnly);

    public static void SetZidongLeastLength(double leastLength)
    {
        lock (SyncRoot)
        {
            _pendingZidongLeastLength = leastLength;
        }
    }

    public static void SetJiaGongTuSkipEmpty(bool skip)
    {
        lock (SyncRoot)
        {
            _pendingJiaGongTuSkipEmpty = skip;
        }
    }

    /// <summary>
    /// Unlike the InPlace-style pairs, this returns false when unset, while still reporting true as
    /// the fallback.
    /// </summary>
    public static bool TryConsumeJiaGongTuSkipEmpty(out bool skip)
    {
        lock (SyncRoot)
        {
            if (_pendingJiaGongTuSkipEmpty.HasValue)
            {
                skip = _pendingJiaGongTuSkipEmpty.Value;
                _pendingJiaGongTuSkipEmpty = null;
                return true;
            }

            skip = true;
            return false;
        }
    }

    /// <summary>
    /// Returns false with height 0 when nothing was pending.
    /// </summary>
    public static bool TryConsumeJiandanHeight(out double height)
    {
        lock (SyncRoot)
        {
            if (_pendingJiandanHeight.HasValue)
            {
                height = _pendingJiandanHeight.Value;
                _pendingJiandanHeight = null;
                return true;
            }

            height = 0;
            return false;
        }
    }

    /// <summary>
    /// Returns false with autoDetect false when nothing was pending.
    /// </summary>
    public static bool TryConsumeZidongAutoDetect(out bool autoDetect)
    {
        lock (SyncRoot)
        {
            if (_pendingZidongAutoDetect.HasValue)
            {
                autoDetect = _pendingZidongAutoDetect.Value;
                _pendingZidongAutoDetect = null;
                return true;
            }

            autoDetect = false;
            return false;
        }
    }

    /// <summary>
    /// Consumes the same slot as TryConsumeZidongAutoDetect, so calling either one clears the value
    /// for both.
    /// </summary>
    public static bool TryConsumeZidongTrimOnly(out bool trimOnly)
    {
        var result = TryConsumeZidongAutoDetect(out var autoDetect);
        trimOnly = autoDetect;
        return result;
    }

    /// <summary>
    /// When nothing is pending it returns false and reports 30 as the fallback length.
    /// </summary>
    public static bool TryConsumeZidongLeastLength(out double leastLength)
    {
        lock (SyncRoot)
        {
            if (_pendingZidongLeastLength.HasValue)
            {
                leastLength = _pendingZidongLeastLength.Value;
                _pendingZidongLeastLength = null;
                return true;
            }

            leastLength = 30;
            return false;
        }
    }

    /// <summary>
    /// Trims the value and turns null, empty or whitespace-only input into string.Empty, never
    /// null.
    /// </summary>
    private static string Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? string.Empty
            : value.Trim();
    }

    /// <summary>
    /// Builds the prefix from the active Rhino document name, dropping a ".3dm" ending in any case.
    /// For example, "Part.3DM" becomes "Part". It falls back to "Brep" when there is no document,
    /// the name is blank, or the name is only ".3dm".
    /// </summary>
    public static string GetBianhaoDefaultPrefix()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return "Brep";
        }

        var raw = doc.Name ?? string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return "Brep";
        }

        if (raw.EndsWith(".3dm", StringComparison.OrdinalIgnoreCase))
        {
            raw = raw[..^4];
        }

        return string.IsNullOrWhiteSpace(raw) ? "Brep" : raw;
    }

    /// <summary>
    /// Returns the name of the active document's current dimension style, or "" when there is no
    /// document or style.
    /// </summary>
    public static string GetDefaultJiaGongTuDimStyle()
    {
        var doc = Rhino.RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return string.Empty;
        }

        var current = doc.DimStyles.Current;
        return current?.Name ?? string.Empty;
    }

    public static void SetBianhaoClickDefaultsFromDoc()
    {
    }

    /// <summary>
    /// Load flags for the TextDot and Bianhao settings. Like _axonSettingsLoaded, they are set once
    /// after the first load attempt.
    /// </summary>
    private static bool _textDotDoubleClickSettingLoaded;
    private static bool _bianhaoClickSettingsLoaded;
    private const bool DefaultTextDotDoubleClickEditEnabled = false;
    /// <summary>
    /// Also used as the initial value of both global Bianhao separators above.
    /// </summary>
    private const string DefaultBianhaoClickSeparator = "-";
    private static bool _textDotDoubleClickEditEnabled = DefaultTextDotDoubleClickEditEnabled;
    /// <summary>
    /// The first call loads the file. Later calls only read the cached flag under the lock.
    /// </summary>
    public static bool GetTextDotDoubleClickEditEnabled()
    {
        EnsureTextDotEditorSettingsLoaded();
        lock (SyncRoot)
        {
            return _textDotDoubleClickEditEnabled;
        }
    }

    /// <summary>
    /// Loads first so that saving does not overwrite the file before it has been read, then
    /// persists the new flag immediately.
    /// </summary>
    public static void SetTextDotDoubleClickEditEnabled(bool value)
    {
        EnsureTextDotEditorSettingsLoaded();
        lock (SyncRoot)
        {
            _textDotDoubleClickEditEnabled = value;
            SaveTextDotEditorSettings();
        }
    }

    /// <summary>
    /// Id of an object waiting to be opened by the TextDot editor. Null means none is pending.
    /// </summary>
    private static Guid? _pendingTextDotEditorTargetId;

    public static void SetPendingTextDotEditorTarget(Guid id)
    {
        lock (SyncRoot)
        {
            _pendingTextDotEditorTargetId = id;
        }
    }

    /// <summary>
    /// Guid.Empty counts as nothing pending, so setting Guid.Empty has the same effect as not
    /// setting a target. The slot is cleared on every call.
    /// </summary>
    public static bool TryConsumePendingTextDotEditorTarget(out Guid id)
    {
        lock (SyncRoot)
        {
            id = _pendingTextDotEditorTargetId ?? Guid.Empty;
            _pendingTextDotEditorTargetId = null;
            return id != Guid.Empty;
        }
    }
}
