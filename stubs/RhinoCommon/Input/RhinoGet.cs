// Stand-in for Rhino's API (Rhino.Input): get results and RhinoGet.
using Rhino.Commands;
using Rhino.Input.Custom;

namespace Rhino.Input
{
    public enum GetResult { NoResult = 0, Cancel = 1, Nothing = 2, Option = 3, Number = 4, Point = 7, Object = 12, String = 13 }

    public static class RhinoGet
    {
        /// <summary>Asks for a number between the limits; Enter keeps <paramref name="outputNumber"/> (its default).</summary>
        public static Result GetNumber(string prompt, bool acceptNothing, ref double outputNumber, double lowerLimit, double upperLimit)
        {
            using var get = new GetNumber();
            get.SetCommandPrompt(prompt);
            get.SetDefaultNumber(outputNumber);
            get.AcceptNothing(acceptNothing);
            get.SetLowerLimit(lowerLimit, false);
            get.SetUpperLimit(upperLimit, false);
            var r = get.Get();
            if (r == GetResult.Number) outputNumber = get.Number();
            return get.CommandResult();
        }
    }
}
