namespace RenneNo.Services
{
    public static partial class StringHelper
    {
        /// <summary>
        /// A fraction from 0 to 1 as a whole percent, e.g. 0.426 gives "43%".
        /// </summary>
        public static string FormatNumberAsPercent(double value) => $"{Math.Round(value * 100):0}%";
    }
}
