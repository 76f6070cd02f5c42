/*
 * Collects the parameters for a remote batch run from the Rhino command line. Each default is
 * resolved from stored values on the first selected workpiece, with a literal fallback passed into
 * the lookup. The user edits any option by clicking it, and presses Enter to confirm or cancels to
 * abort. The fold height pair is put in ascending order both before the prompt and after it. The
 * result is an immutable LorlariaRemoteParameters value; it is null whenever the method returns
 * false.
 */
using Rhino;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ModelingCommands
{
    /// <summary>
    /// Immutable snapshot of the confirmed prompt values; all properties are set once in the
    /// constructor.
    /// </summary>
    internal sealed class LorlariaRemoteParameters
    {
        internal LorlariaRemoteParameters(
            double thickness,
            double foldHeightMin,
            double foldHeightMax,
            double minArcSagitta,
            double minArcLength,
            bool includeMinArcLength)
        {
            Thickness = thickness;
            FoldHeightMin = foldHeightMin;
            FoldHeightMax = foldHeightMax;
            MinArcSagitta = minArcSagitta;
            MinArcLength = minArcLength;
            IncludeMinArcLength = includeMinArcLength;
        }

        internal double Thickness { get; }
        internal double FoldHeightMin { get; }
        internal double FoldHeightMax { get; }
        internal double MinArcSagitta { get; }
        internal double MinArcLength { get; }
        internal bool IncludeMinArcLength { get; }
    }

    internal static class LorlariaRemoteParameterPrompt
    {
        internal static bool TryGetParameters(
            RhinoDoc doc,
            LorlariaSelectedWorkpiece firstWorkpiece,
            LorlariaRemoteFlavor flavor,
            out LorlariaRemoteParameters parameters)
        {
            parameters = null;

            // The first workpiece alone supplies the defaults, and the literal is the fallback
            // argument handed to the lookup for each key.
            var defaultThickness = LorlariaRemoteSelection.ResolveStoredDouble(doc, firstWorkpiece, "thickness", 2.0);
            var defaultFoldHeightMin = LorlariaRemoteSelection.ResolveStoredDouble(doc, firstWorkpiece, "fold_height_min", 20.0);
            var defaultFoldHeightMax = LorlariaRemoteSelection.ResolveStoredDouble(doc, firstWorkpiece, "fold_height_max", 30.0);
            var defaultMinArcSagitta = LorlariaRemoteSelection.ResolveStoredDouble(doc, firstWorkpiece, "min_arc_sagitta", 300.0);
            var defaultMinArcLength = LorlariaRemoteSelection.ResolveStoredDouble(doc, firstWorkpiece, "min_arc_length", 1000.0);

            // Orders the defaults so the prompt opens with min no greater than max; for example,
            // stored 30 and 20 are shown as min 20 and max 30.
            if (defaultFoldHeightMin > defaultFoldHeightMax)
            {
                var temp = defaultFoldHeightMax;
                defaultFoldHeightMax = defaultFoldHeightMin;
                defaultFoldHeightMin = temp;
            }

            // Thickness has a lower bound of RhinoMath.ZeroTolerance, so it stays strictly
            // positive; the other options accept zero.
            var thicknessOption = new OptionDouble(defaultThickness, RhinoMath.ZeroTolerance, double.MaxValue);
            var foldHeightMinOption = new OptionDouble(defaultFoldHeightMin, 0.0, double.MaxValue);
            var foldHeightMaxOption = new OptionDouble(defaultFoldHeightMax, 0.0, double.MaxValue);
            var minArcSagittaOption = new OptionDouble(defaultMinArcSagitta, 0.0, double.MaxValue);
            var minArcLengthOption = new OptionDouble(defaultMinArcLength, 0.0, double.MaxValue);

            using var gx = new GetOption();
            gx.SetCommandPrompt($"{flavor.CommandDisplayName} 参数设置（Enter 确认，点击参数修改）");
            // Accepting nothing makes a bare Enter return GetResult.Nothing, which the loop treats
            // as confirmation.
            gx.AcceptNothing(true);
            gx.AddOptionDouble("Thickness", ref thicknessOption);
            gx.AddOptionDouble("FoldHeightMin", ref foldHeightMinOption);
            gx.AddOptionDouble("FoldHeightMax", ref foldHeightMaxOption);
            gx.AddOptionDouble("MinArcSagitta", ref minArcSagittaOption);
            // MinArcLength is offered only for flavors that use it; otherwise the result stores
            // 0.0 and a false flag.
            if (flavor.IncludeMinArcLength)
            {
                gx.AddOptionDouble("MinArcLength", ref minArcLengthOption);
            }

            // Clicking an option edits its OptionDouble in place and returns GetResult.Option,
            // which re-shows the prompt. Only Cancel or Nothing leave the loop, and any other
            // result also prompts again.
            while (true)
            {
                var getResult = gx.Get();
                if (getResult == GetResult.Cancel)
                {
                    return false;
                }

                if (getResult == GetResult.Nothing)
                {
                    break;
                }

                if (getResult == GetResult.Option)
                {
                    continue;
                }
            }

            // The user can still enter min above max, so the pair is swapped again; for example,
            // min 40 and max 25 become 25 and 40.
            var foldHeightMin = foldHeightMinOption.CurrentValue;
            var foldHeightMax = foldHeightMaxOption.CurrentValue;
            if (foldHeightMin > foldHeightMax)
            {
                var temp = foldHeightMax;
                foldHeightMax = foldHeightMin;
                foldHeightMin = temp;
            }

            // When the flavor has no MinArcLength option, the value is forced to 0.0 even though
            // the option object still holds its default.
            parameters = new LorlariaRemoteParameters(
                thicknessOption.CurrentValue,
                foldHeightMin,
                foldHeightMax,
                minArcSagittaOption.CurrentValue,
                flavor.IncludeMinArcLength ? minArcLengthOption.CurrentValue : 0.0,
                flavor.IncludeMinArcLength);
            return true;
        }
    }
}
