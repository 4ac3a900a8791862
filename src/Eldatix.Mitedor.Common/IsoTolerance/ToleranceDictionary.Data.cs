using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.Common.IsoTolerance
{
    /// <summary>
    /// The ISO 286-1 system of limits and fits up to 500 mm: the standard tolerances and the fundamental deviations of
    /// the shafts as the standard tabulates them (µm), for the classes and IT grades of IsoTolerance's class tables.
    /// The holes follow from the shafts by the standard's general and special rules. Tolerance holds millimetres.
    /// </summary>
    public static partial class ToleranceDictionary
    {
        /// <summary>The nominal size steps, by their upper limit (mm): the diameter keys.</summary>
        private static readonly int[] Steps = { 3, 6, 10, 14, 18, 24, 30, 40, 50, 65, 80, 100, 120, 140, 160, 180, 200, 225, 250, 280, 315, 355, 400, 450, 500 };

        /// <summary>The main steps that the standard tolerances are given for, by their upper limit (mm).</summary>
        private static readonly int[] MainSteps = { 3, 6, 10, 18, 30, 50, 80, 120, 180, 250, 315, 400, 500 };

        /// <summary>The standard tolerances IT5 … IT11 (µm), a row per main step.</summary>
        private static readonly int[,] StandardTolerances =
        {
            {  4,  6, 10, 14,  25,  40,  60 },
            {  5,  8, 12, 18,  30,  48,  75 },
            {  6,  9, 15, 22,  36,  58,  90 },
            {  8, 11, 18, 27,  43,  70, 110 },
            {  9, 13, 21, 33,  52,  84, 130 },
            { 11, 16, 25, 39,  62, 100, 160 },
            { 13, 19, 30, 46,  74, 120, 190 },
            { 15, 22, 35, 54,  87, 140, 220 },
            { 18, 25, 40, 63, 100, 160, 250 },
            { 20, 29, 46, 72, 115, 185, 290 },
            { 23, 32, 52, 81, 130, 210, 320 },
            { 25, 36, 57, 89, 140, 230, 360 },
            { 27, 40, 63, 97, 155, 250, 400 },
        };

        /// <summary>The shafts whose fundamental deviation is tabulated: a … g give the upper deviation, k … x the lower one.</summary>
        private const string Letters = "abcdefgkmnprstux";

        /// <summary>The fundamental deviations of the shafts (µm), a row per step, a column per letter; t is not defined up to 24 mm.</summary>
        private static readonly int?[,] FundamentalDeviations =
        {
            //    a     b     c     d     e    f    g  k   m   n   p    r    s     t    u    x
            {  -270, -140,  -60,  -20,  -14,  -6,  -2, 0,  2,  4,  6,  10,  14, null,  18,  20 },
            {  -270, -140,  -70,  -30,  -20, -10,  -4, 1,  4,  8, 12,  15,  19, null,  23,  28 },
            {  -280, -150,  -80,  -40,  -25, -13,  -5, 1,  6, 10, 15,  19,  23, null,  28,  34 },
            {  -290, -150,  -95,  -50,  -32, -16,  -6, 1,  7, 12, 18,  23,  28, null,  33,  40 },
            {  -290, -150,  -95,  -50,  -32, -16,  -6, 1,  7, 12, 18,  23,  28, null,  33,  45 },
            {  -300, -160, -110,  -65,  -40, -20,  -7, 2,  8, 15, 22,  28,  35, null,  41,  54 },
            {  -300, -160, -110,  -65,  -40, -20,  -7, 2,  8, 15, 22,  28,  35,   41,  48,  64 },
            {  -310, -170, -120,  -80,  -50, -25,  -9, 2,  9, 17, 26,  34,  43,   48,  60,  80 },
            {  -320, -180, -130,  -80,  -50, -25,  -9, 2,  9, 17, 26,  34,  43,   54,  70,  97 },
            {  -340, -190, -140, -100,  -60, -30, -10, 2, 11, 20, 32,  41,  53,   66,  87, 122 },
            {  -360, -200, -150, -100,  -60, -30, -10, 2, 11, 20, 32,  43,  59,   75, 102, 146 },
            {  -380, -220, -170, -120,  -72, -36, -12, 3, 13, 23, 37,  51,  71,   91, 124, 178 },
            {  -410, -240, -180, -120,  -72, -36, -12, 3, 13, 23, 37,  54,  79,  104, 144, 210 },
            {  -460, -260, -200, -145,  -85, -43, -14, 3, 15, 27, 43,  63,  92,  122, 170, 248 },
            {  -520, -280, -210, -145,  -85, -43, -14, 3, 15, 27, 43,  65, 100,  134, 190, 280 },
            {  -580, -310, -230, -145,  -85, -43, -14, 3, 15, 27, 43,  68, 108,  146, 210, 310 },
            {  -660, -340, -240, -170, -100, -50, -15, 4, 17, 31, 50,  77, 122,  166, 236, 350 },
            {  -740, -380, -260, -170, -100, -50, -15, 4, 17, 31, 50,  80, 130,  180, 258, 385 },
            {  -820, -420, -280, -170, -100, -50, -15, 4, 17, 31, 50,  84, 140,  196, 284, 425 },
            {  -920, -480, -300, -190, -110, -56, -17, 4, 20, 34, 56,  94, 158,  218, 315, 475 },
            { -1050, -540, -330, -190, -110, -56, -17, 4, 20, 34, 56,  98, 170,  240, 350, 525 },
            { -1200, -600, -360, -210, -125, -62, -18, 4, 21, 37, 62, 108, 190,  268, 390, 590 },
            { -1350, -680, -400, -210, -125, -62, -18, 4, 21, 37, 62, 114, 208,  294, 435, 660 },
            { -1500, -760, -440, -230, -135, -68, -20, 5, 23, 40, 68, 126, 232,  330, 490, 740 },
            { -1650, -840, -480, -230, -135, -68, -20, 5, 23, 40, 68, 132, 252,  360, 540, 820 },
        };

        static ToleranceDictionary()
        {
            Holes = new Dictionary<int, Dictionary<string, Dictionary<int, Tolerance>>>();
            Shafts = new Dictionary<int, Dictionary<string, Dictionary<int, Tolerance>>>();
            for (var row = 0; row < Steps.Length; row++)
            {
                var step = row;
                Holes[Steps[row]] = Classes(IsoTolerance.SelectedClassesHoles, (deviation, grade) => Hole(step, deviation, grade));
                Shafts[Steps[row]] = Classes(IsoTolerance.SelectedClassesShafts, (deviation, grade) => Shaft(step, deviation, grade));
            }
        }

        private static Dictionary<string, Dictionary<int, Tolerance>> Classes(Dictionary<string, List<int>> classes, Func<string, int, Tolerance> limits)
        {
            var deviations = new Dictionary<string, Dictionary<int, Tolerance>>();
            foreach (var (deviation, grades) in classes)
            {
                var tolerances = new Dictionary<int, Tolerance>();
                foreach (var grade in grades)
                {
                    var tolerance = limits(deviation, grade);
                    if (tolerance != null)
                        tolerances[grade] = tolerance;
                }
                if (tolerances.Count > 0)
                    deviations[deviation] = tolerances;
            }
            return deviations;
        }

        private static int StandardTolerance(int step, int grade)
        {
            return StandardTolerances[Array.FindIndex(MainSteps, x => x >= Steps[step]), grade - 5];
        }

        private static Tolerance Shaft(int step, string deviation, int grade)
        {
            var it = StandardTolerance(step, grade);
            if (deviation == "js")
                return Micrometres(it / 2.0, -it / 2.0);
            if (deviation == "h")
                return Micrometres(0, -it);

            var fundamental = FundamentalDeviations[step, Letters.IndexOf(deviation[0])];
            if (fundamental == null)
                return null;
            return deviation[0] < 'h'
                ? Micrometres(fundamental.Value, fundamental.Value - it)
                : Micrometres(fundamental.Value + it, fundamental.Value);
        }

        private static Tolerance Hole(int step, string deviation, int grade)
        {
            var it = StandardTolerance(step, grade);
            if (deviation == "JS")
                return Micrometres(it / 2.0, -it / 2.0);
            if (deviation == "H")
                return Micrometres(it, 0);

            var fundamental = FundamentalDeviations[step, Letters.IndexOf(char.ToLowerInvariant(deviation[0]))];
            if (fundamental == null)
                return null;

            // General rule: EI = -es for A … G.
            if (deviation[0] < 'H')
                return Micrometres(-fundamental.Value + it, -fundamental.Value);

            // General rule: ES = -ei; special rule above 3 mm for K, M, N up to IT8 and P … ZC up to IT7: ES = -ei + Δ, Δ = ITn - IT(n-1).
            var upper = -fundamental.Value;
            if (Steps[step] > 3 && grade <= (deviation[0] < 'P' ? 8 : 7))
                upper += it - StandardTolerance(step, grade - 1);

            // The standard's special case: M6 from 250 to 315 mm has ES = -9 µm.
            if (deviation == "M" && grade == 6 && Steps[step] > 250 && Steps[step] <= 315)
                upper = -9;

            return Micrometres(upper, upper - it);
        }

        private static Tolerance Micrometres(double upper, double lower)
        {
            return new Tolerance(upper / 1000, lower / 1000);
        }
    }
}
