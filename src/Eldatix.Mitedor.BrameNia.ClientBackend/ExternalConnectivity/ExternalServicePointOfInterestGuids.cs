/*
 * Holds Guid strings naming external-service points of interest, and a table that maps four of
 * them to localized key phrases. The strings are const text, while the table keys are the parsed
 * Guid values.
 */
using Eldatix.Mitedor.BrameNia.ClientBackend.Localization;
using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity
{
    public static class ExternalServicePointOfInterestGuids 
    {
        #region Received Actions

        public const string ReceiveSetLoadLimitGuid = "888a2189-1586-4ff9-b450-d7de65029246";

        public const string ReceiveSetDeflectionLimit = "d19df0af-4b9a-4910-8137-e97b7684d829";

        public const string ReceiveSetVibrationLimit = "8272d4b4-6d8c-447f-ac5b-103e5a61c694";

        public const string ReceiveSetTemperatureLimit = "ff11d580-3a69-44e3-ab78-2fbce1d343b5";

        public const string SendLoadOutsideOfLimit = "d8232201-febe-4dc1-a20a-b7ae9275fa98";

        #endregion

        /// <summary>
        /// Built once when the type initializes, so a malformed constant would make Guid.Parse
        /// throw and break the whole type. SendLoadOutsideOfLimit has no entry.
        /// </summary>
        public static readonly IDictionary<Guid, string> PointOfInterestKeyPhrase =
            new Dictionary<Guid, string>()
            {
                { Guid.Parse(ReceiveSetLoadLimitGuid), KeyPhrase.InCut},
                { Guid.Parse(ReceiveSetDeflectionLimit), KeyPhrase.OutOfCut},
                { Guid.Parse(ReceiveSetVibrationLimit), KeyPhrase.MaxLoad },
                { Guid.Parse(ReceiveSetTemperatureLimit), KeyPhrase.MaxDeflection },
            };


    }
}
