// Stand-in for Rhino's API (Rhino.Input.Custom): the command line. Each Get prints its prompt with its options and reads one line
// through Eto.Forms.StandInConsole: empty = Enter, "Esc" or end of input = Escape, an option by name (prefix ok), "Name=value" sets a value.
using System.Globalization;
using Eto.Forms;
using Rhino.Commands;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public class CommandLineOption
    {
        internal CommandLineOption(int index, string name) { Index = index; Name = name; }

        internal string Name { get; }
        internal OptionDouble Double { get; init; }
        internal OptionToggle Toggle { get; init; }
        internal string[] List { get; init; }

        public int Index { get; }
        public int CurrentListOptionIndex { get; internal set; }

        internal string Display()
            => Double != null ? Name + "=" + GetBaseClass.Format(Double.CurrentValue)
            : Toggle != null ? Name + "=" + (Toggle.CurrentValue ? Toggle.On : Toggle.Off)
            : List != null ? Name + "=" + List[CurrentListOptionIndex]
            : Name;
    }

    public class OptionDouble
    {
        internal readonly double Lower = double.MinValue, Upper = double.MaxValue;

        public OptionDouble(double initialValue) => CurrentValue = initialValue;

        /// <summary>With <paramref name="setLowerLimit"/> the limit is a lower one, otherwise an upper one.</summary>
        public OptionDouble(double initialValue, bool setLowerLimit, double limit) : this(initialValue)
        {
            if (setLowerLimit) Lower = limit; else Upper = limit;
        }

        public OptionDouble(double initialValue, double lowerLimit, double upperLimit) : this(initialValue)
        {
            Lower = lowerLimit;
            Upper = upperLimit;
        }

        public double CurrentValue { get; set; }
    }

    public class OptionToggle
    {
        internal readonly string Off, On;

        public OptionToggle(bool initialValue, string offValue, string onValue)
        {
            CurrentValue = initialValue;
            Off = offValue;
            On = onValue;
        }

        public bool CurrentValue { get; set; }
    }

    public abstract class GetBaseClass : IDisposable
    {
        string prompt = string.Empty;
        bool acceptNothing;
        readonly List<CommandLineOption> options = new List<CommandLineOption>();
        CommandLineOption option;
        GetResult result = GetResult.NoResult;
        internal double? DefaultNumber;
        internal string DefaultString;
        internal double NumberValue;
        internal string StringValue;
        internal Point3d PointValue;

        public void SetCommandPrompt(string prompt) => this.prompt = prompt ?? string.Empty;
        public void AcceptNothing(bool enable) => acceptNothing = enable;
        public void SetDefaultNumber(double defaultNumber) => DefaultNumber = defaultNumber;
        public void SetDefaultInteger(int defaultValue) => DefaultNumber = defaultValue;
        public void SetDefaultString(string defaultValue) => DefaultString = defaultValue;

        int Add(CommandLineOption o) { options.Add(o); return o.Index; }
        public int AddOption(string englishOption) => Add(new CommandLineOption(options.Count + 1, englishOption));
        public int AddOptionDouble(string englishName, ref OptionDouble numberValue) => Add(new CommandLineOption(options.Count + 1, englishName) { Double = numberValue });
        public int AddOptionToggle(string englishName, ref OptionToggle toggleValue) => Add(new CommandLineOption(options.Count + 1, englishName) { Toggle = toggleValue });
        public int AddOptionList(string englishOptionName, IEnumerable<string> listValues, int listCurrentIndex)
        {
            var list = listValues?.ToArray() ?? Array.Empty<string>();
            if (list.Length == 0) return -1;
            return Add(new CommandLineOption(options.Count + 1, englishOptionName) { List = list, CurrentListOptionIndex = Math.Clamp(listCurrentIndex, 0, list.Length - 1) });
        }

        public CommandLineOption Option() => result == GetResult.Option ? option : null;
        public int OptionIndex() => result == GetResult.Option ? option.Index : -1;
        public double Number() => NumberValue;
        public Point3d Point() => PointValue;
        public string StringResult() => StringValue;

        public Result CommandResult() => result switch
        {
            GetResult.Cancel or GetResult.NoResult => Result.Cancel,
            GetResult.Nothing => Result.Nothing,
            _ => Result.Success,
        };

        /// <summary>
        /// Dispose does nothing in this stub, unlike RhinoCommon, where it releases the unmanaged
        /// getter that backs the object.
        /// </summary>
        public void Dispose() { }

        internal static string Format(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

        internal static bool TryNumber(string text, out double v) => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);

        internal GetResult Done(GetResult r) { result = r; return r; }

        /// <summary>Reads a number until one is taken: Enter takes the default; parse gives the value and, for a refused one, the message.</summary>
        internal GetResult ReadNumber(Func<string, (double value, string refusal)> parse)
        {
            while (true)
            {
                var r = Read(DefaultNumber.HasValue ? Format(DefaultNumber.Value) : null, out var line);
                if (r == GetResult.NoResult) continue;
                if (r != null) return r.Value;
                if (line.Length == 0)
                {
                    NumberValue = DefaultNumber ?? 0;
                    return Enter(DefaultNumber.HasValue, GetResult.Number);
                }
                var (v, refusal) = parse(line);
                if (refusal != null) { Console.WriteLine(refusal); continue; }
                NumberValue = v;
                return Done(GetResult.Number);
            }
        }

        /// <summary>Enter: the default when there is one, else Nothing when accepted, else Cancel (as Rhino ends a required get).</summary>
        internal GetResult Enter(bool hasDefault, GetResult valueResult)
            => Done(hasDefault ? valueResult : acceptNothing ? GetResult.Nothing : GetResult.Cancel);

        static string Ask(string text)
        {
            Console.WriteLine(text);
            var line = StandInConsole.ReadLine();
            return line == null || line.Trim().Equals("Esc", StringComparison.OrdinalIgnoreCase) ? null : line.Trim();
        }

        /// <summary>
        /// One round: prints the prompt (with <paramref name="defaultText"/> and the options) and reads a line. Returns Cancel, Option,
        /// NoResult (say it again: a bad option value) or null with the trimmed line for the caller to read.
        /// </summary>
        internal GetResult? Read(string defaultText, out string line)
        {
            var opts = options.Count == 0 ? string.Empty : " ( " + string.Join("  ", options.Select(o => o.Display())) + " )";
            line = Ask(prompt + (defaultText == null ? string.Empty : " <" + defaultText + ">") + opts + ":");
            if (line == null) return Done(GetResult.Cancel);
            int eq = line.IndexOf('=');
            string name = eq > 0 ? line[..eq].Trim() : line, value = eq > 0 ? line[(eq + 1)..].Trim() : null;
            var o = Match(options, x => x.Name, name);
            if (o == null || name.Length == 0) return null;
            if (o.Double != null)
            {
                value ??= Ask(o.Name + " <" + Format(o.Double.CurrentValue) + ">:");
                if (value == null) return Done(GetResult.Cancel);
                if (value.Length > 0)
                {
                    if (!TryNumber(value, out var v) || v < o.Double.Lower || v > o.Double.Upper)
                    {
                        var (lo, hi) = (o.Double.Lower > double.MinValue, o.Double.Upper < double.MaxValue);
                        Console.WriteLine($"{o.Name} 需要{(lo && hi ? $" {Format(o.Double.Lower)} 到 {Format(o.Double.Upper)} 之间的" : lo ? $"不小于 {Format(o.Double.Lower)} 的" : hi ? $"不大于 {Format(o.Double.Upper)} 的" : "")}数值。");
                        return GetResult.NoResult;
                    }
                    o.Double.CurrentValue = v;
                }
            }
            else if (o.Toggle != null)
            {
                var labels = new[] { o.Toggle.Off, o.Toggle.On };
                var pick = value == null ? (o.Toggle.CurrentValue ? o.Toggle.Off : o.Toggle.On) : Match(labels, x => x, value);
                if (pick == null)
                {
                    Console.WriteLine($"{o.Name} 的值只能是 {o.Toggle.Off} 或 {o.Toggle.On}。");
                    return GetResult.NoResult;
                }
                o.Toggle.CurrentValue = pick == o.Toggle.On;
            }
            else if (o.List != null)
            {
                value ??= Ask(o.Name + " <" + o.List[o.CurrentListOptionIndex] + "> ( " + string.Join("  ", o.List) + " ):");
                if (value == null) return Done(GetResult.Cancel);
                if (value.Length > 0)
                {
                    var pick = Match(o.List, x => x, value);
                    if (pick == null)
                    {
                        Console.WriteLine($"{o.Name} 的值只能是：{string.Join(" ", o.List)}");
                        return GetResult.NoResult;
                    }
                    o.CurrentListOptionIndex = Array.IndexOf(o.List, pick);
                }
            }
            option = o;
            return Done(GetResult.Option);
        }

        /// <summary>The item whose name is <paramref name="text"/>, or the only one it starts (case-insensitive).</summary>
        static T Match<T>(IEnumerable<T> items, Func<T, string> name, string text) where T : class
        {
            var exact = items.FirstOrDefault(i => string.Equals(name(i), text, StringComparison.OrdinalIgnoreCase));
            if (exact != null || text.Length == 0) return exact;
            var starts = items.Where(i => name(i).StartsWith(text, StringComparison.OrdinalIgnoreCase)).ToList();
            return starts.Count == 1 ? starts[0] : null;
        }
    }
}
