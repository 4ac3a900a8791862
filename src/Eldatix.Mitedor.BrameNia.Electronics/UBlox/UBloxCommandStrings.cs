/*
 * Defines transmit power steps and RF channel numbers for a UBlox radio, with Description text on
 * three channels.
 */
using System.ComponentModel;

namespace Eldatix.Mitedor.BrameNia.Electronics.UBlox
{
    /// <summary>
    /// Backed by sbyte because the steps go down to -40 and up to 8.
    /// </summary>
    internal enum Power : sbyte
    {
        Minus40 = -40,
        Minus20 = -20,
        Minus16 = -16,
        Minus12 = -12,
        Minus8 = -8,
        Minus4 = -4,
        Zero = 0,
        Four = 4,
        Six = 6,
        Eight = 8
    }

    /// <summary>
    /// Each value equals the frequency minus 2402, halved: RF2426 gives (2426 - 2402) / 2 = 12.
    /// </summary>
    public enum RfChannel : byte
    {
        /// <summary>
        /// Only RF2402, RF2426 and RF2480 carry a Description, so code that reads it finds no text
        /// for the other channels.
        /// </summary>
        [Description("37 (2402 MHz)")]
        RF2402 = 0,
        RF2404 = 1,
        RF2406 = 2,
        RF2408 = 3,
        RF2410 = 4,
        RF2412 = 5,
        RF2414 = 6,
        RF2416 = 7,
        RF2418 = 8,
        RF2420 = 9,
        RF2422 = 10,
        RF2424 = 11,
        [Description("38 (2426 MHz)")]
        RF2426 = 12,
        RF2428 = 13,
        RF2430 = 14,
        RF2432 = 15,
        RF2434 = 16,
        RF2436 = 17,
        RF2438 = 18,
        RF2440 = 19,
        RF2442 = 20,
        RF2444 = 21,
        RF2446 = 22,
        RF2448 = 23,
        RF2450 = 24,
        RF2452 = 25,
        RF2454 = 26,
        RF2456 = 27,
        RF2458 = 28,
        RF2460 = 29,
        RF2462 = 30,
        RF2464 = 31,
        RF2466 = 32,
        RF2468 = 33,
        RF2470 = 34,
        RF2472 = 35,
        RF2474 = 36,
        RF2476 = 37,
        RF2478 = 38,
        [Description("39 (2480 MHz)")]
        RF2480 = 39
    }
}
