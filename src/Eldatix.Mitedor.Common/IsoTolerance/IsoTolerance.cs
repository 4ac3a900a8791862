using System;
using System.Collections.Generic;
using System.Linq;

namespace Eldatix.Mitedor.Common.IsoTolerance
{
    using Math = System.Math;

    public static class IsoTolerance
    {
        #region Opt 2 - N.O.M.D.

        public static bool TryGetDiameterKey(double nominalDiameter, out int diameterKey)
        {
            return TryGetDiameter(nominalDiameter, out diameterKey);
        }

        /// <summary>
        /// Finds the smallest nominal diameter key that is greater than or equal to the specified diameter.
        /// </summary>
        /// <param name="nomdim">The nominal diameter in question</param>
        /// <param name="diameter">The closest nominal diameter key that returns data, or the largest key if none is large enough</param>
        private static bool TryGetDiameter(double nomdim, out int diameter)
        {
            var diam = Math.Ceiling(nomdim);
            var sorted = new List<int>(ToleranceDictionary.Holes.Keys);
            sorted.Sort();
            var res = sorted.Find(x => x >= diam);
            if (res == default)
            {
                //not found
                diameter = sorted.Last();
                return false;
            }
            else
            {
                diameter = res;
                return true;
            }
        }

        public static bool TryGetHoleDeviations(double diameter, out IList<string> deviations)
        {
            if (!TryGetDiameter(diameter, out var diameterKey))
            {
                deviations = new List<string>();
                return false;
            }

            deviations = new List<string>(ToleranceDictionary.Holes[diameterKey].Keys);
            return true;
        }

        public static bool TryGetShaftDeviations(double diameter, out IList<string> deviations)
        {
            if (!TryGetDiameter(diameter, out var diameterKey))
            {
                deviations = new List<string>();
                return false;
            }

            deviations = new List<string>(ToleranceDictionary.Shafts[diameterKey].Keys);
            return true;
        }

        /// <summary>
        /// Retrieves a list of itgrades currently available depending on the diameter, class and if it's a hole or shaft.
        /// </summary>
        /// <param name="diameter">The diameter of the hole in question</param>
        /// <param name="deviation">The deviation class or specification letter(s) denoting the deviation for your hole or shaft</param>
        /// <param name="itgrades">The list of available itgrades that is normally shown in column "IT" or "ISO tol" of a dimensioning table with tolerances</param>
        public static bool TryGetItGrades(double diameter, string deviation, out IList<int> itgrades)
        {
            itgrades = new List<int>();

            var dictionary = ToleranceDictionary.Holes;
            if (!TryGetDiameter(diameter, out var diameterKey))
                return false;

            if (string.IsNullOrEmpty(deviation))
                return false;

            if (char.IsLower(deviation[0]))
                dictionary = ToleranceDictionary.Shafts;

            if (!dictionary[diameterKey].TryGetValue(deviation, out var tolerances))
                return false;

            itgrades = new List<int>(tolerances.Keys);
            return true;
        }
        public static bool TryGetTolerances(double diameter, string deviation, int itgrade, out Tolerance tolerances)
        {
            tolerances = null;
            var dictionary = ToleranceDictionary.Holes;

            if (!TryGetDiameter(diameter, out var diameterKey))
                return false;

            if (string.IsNullOrEmpty(deviation))
                return false;

            if (char.IsLower(deviation[0]))
                dictionary = ToleranceDictionary.Shafts;

            if (!dictionary[diameterKey].TryGetValue(deviation, out var tol))
                return false;

            if (!tol.TryGetValue(itgrade, out tolerances))
                return false;

            return true;
        }

        #endregion Opt 2 - N.O.M.D.

        /// <summary>
        /// Contains the class as key and as value the primary, secondary and tertiary tolerances that apply for the classes
        /// </summary>
        public static readonly Dictionary<string, List<int>> PrimaryClassesHoles = new Dictionary<string, List<int>>()
        {
            { "A" , new List<int>() { 11 } },
            { "B" , new List<int>() { 11 } },
            { "C" , new List<int>() { 11 } },
            { "D" , new List<int>() { 10 } },
            { "E" , new List<int>() { 9 } },
            { "F" , new List<int>() { 8 } },
            { "G" , new List<int>() { 7 } },
            { "H" , new List<int>() { 7, 8, 9, 11 } },
            { "JS" , new List<int>() { 7 } },
            { "K" , new List<int>() { 7 } },
            { "N" , new List<int>() { 7 } },
            { "P" , new List<int>() { 7 } },
            { "R" , new List<int>() { 7 } },
            { "S" , new List<int>() { 7 } },
        };

        /// <summary>
        /// Contains the class as key and as value the primary, secondary and tertiary tolerances that apply for the classes
        /// </summary>
        public static readonly Dictionary<string, List<int>> SelectedClassesHoles = new Dictionary<string, List<int>>()
        {
            { "A" , new List<int>() { 11 } },
            { "B" , new List<int>() { 11 } },
            { "C" , new List<int>() { 10, 11 } },
            { "D" , new List<int>() { 9, 10, 11 } },
            { "E" , new List<int>() { 8, 9, 10 } },
            { "F" , new List<int>() { 7, 8, 9 } },
            { "G" , new List<int>() { 6, 7 } },
            { "H" , new List<int>() { 6, 7, 8, 9, 10, 11 } },
            { "JS" , new List<int>() { 6, 7, 8 } },
            { "K" , new List<int>() { 6, 7, 8 } },
            { "M" , new List<int>() { 6, 7, 8 } },
            { "N" , new List<int>() { 6, 7, 8 } },
            { "P" , new List<int>() { 6, 7, 8 } },
            { "R" , new List<int>() { 6, 7, 8 } },
            { "S" , new List<int>() { 6, 7 } },
            { "T" , new List<int>() { 6, 7 } },
            { "U" , new List<int>() { 7 } },
            { "X" , new List<int>() { 7 } },
        };

        /// <summary>
        /// Contains the class as key and as value the primary, secondary and tertiary tolerances that apply for the classes
        /// </summary>
        public static readonly Dictionary<string, List<int>> PrimaryClassesShafts = new Dictionary<string, List<int>>()
        {
            { "a" , new List<int>() { 11 } },
            { "b" , new List<int>() { 11 } },
            { "c" , new List<int>() { 11 } },
            { "d" , new List<int>() { 9 } },
            { "e" , new List<int>() { 8 } },
            { "f" , new List<int>() { 7 } },
            { "g" , new List<int>() { 6 } },
            { "h" , new List<int>() { 6, 7, 9, 11 } },
            { "js" , new List<int>() { 6 } },
            { "k" , new List<int>() { 6 } },
            { "n" , new List<int>() { 6 } },
            { "p" , new List<int>() { 6 } },
            { "r" , new List<int>() { 6 } },
            { "s" , new List<int>() { 6 } },
        };

        /// <summary>
        /// Contains the class as key and as value the primary, secondary and tertiary tolerances that apply for the classes
        /// </summary>
        public static readonly Dictionary<string, List<int>> SelectedClassesShafts = new Dictionary<string, List<int>>()
        {
            { "a" , new List<int>() { 11 } },
            { "b" , new List<int>() { 11 } },
            { "c" , new List<int>() { 9, 10 } },
            { "d" , new List<int>() { 8, 9, 10 } },
            { "e" , new List<int>() { 7, 8, 9 } },
            { "f" , new List<int>() { 6, 7, 8 } },
            { "g" , new List<int>() { 5, 6 } },
            { "h" , new List<int>() { 5, 6, 7, 8, 9, 10, 11 } },
            { "js" , new List<int>() { 5, 6, 7 } },
            { "k" , new List<int>() { 5, 6, 7 } },
            { "m" , new List<int>() { 5, 6, 7 } },
            { "n" , new List<int>() { 5, 6, 7 } },
            { "p" , new List<int>() { 5, 6, 7 } },
            { "r" , new List<int>() { 5, 6, 7 } },
            { "s" , new List<int>() { 5, 6, 7 } },
            { "t" , new List<int>() { 5, 6, 7 } },
            { "u" , new List<int>() { 6, 7 } },
            { "x" , new List<int>() { 6 } },
        };
        public static bool TryGetHoleDeviationsPrimary(double diameter, out IList<string> deviations)
        {
            deviations = new List<string>();

            if (!TryGetDiameter(diameter, out var diameterKey))
                return false;

            deviations = ToleranceDictionary.Holes[diameterKey].Keys.Where(x => PrimaryClassesHoles.ContainsKey(x)).ToList();
            return true;
        }
    }

    public class Tolerance
    {
        public Tolerance(double upper, double lower)
        {
            Upper = upper;
            Lower = lower;
        }

        public double Upper { get; }
        public double Lower { get; }
    }
    public static partial class ToleranceDictionary
    {
        public static Dictionary<int, Dictionary<string, Dictionary<int, Tolerance>>> Holes { get; set; }
        public static Dictionary<int, Dictionary<string, Dictionary<int, Tolerance>>> Shafts { get; set; }
    }
}
