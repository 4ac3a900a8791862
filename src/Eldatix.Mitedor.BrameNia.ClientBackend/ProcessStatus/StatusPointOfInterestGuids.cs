using System;
using System.Collections.Generic;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ProcessStatus
{
    /// <summary>
    /// The guids represent the Point of Interest when sending data over the Modbus TCP or Socket interface.
    /// </summary>
    public static class StatusPointOfInterestGuids
    {
        /// <summary>
        /// The <see cref="Ready"/> state indicates that the device is ready to measure, it does not indicate that any measurement currently is in progress.<br/>
        /// Not a valid state in BrameNia&#174; Process Monitoring.
        /// </summary>
        /// <remarks>Not a valid state in BrameNia&#174; Process Monitoring.</remarks>
        public const string Ready = "b6c25a69-76b2-42d8-b0d6-f5fa1806474c";

        /// <summary>
        /// The CutIn state indicates that the tool just has entered the workpiece and has started to cut in the material.
        /// </summary>
        public const string CutIn = "7c974af5-cafd-4eca-b8e5-f64f3d04e3cd";

        /// <summary>
        /// The CutOut state indicates that the tool has stopped cutting in the workpiece and just has exited from the cut.
        /// </summary>
        public const string CutOut = "bb8540fb-d747-4d2a-b297-426395c142ea";

        /// <summary>
        /// The operator should immediately replace the insert and restart the batch in order to avoid excessive scrap or a potentially hazardous situation.<br />
        /// The measured value is above the machining Max threshold.<br />
        /// </summary>
        public const string LoadOverMax = "1ab7eee9-57bd-4162-a739-64bd512fb0b7";

        /// <summary>
        /// Forwarded warnings from Sensor Tag.<br />
        /// This status must be set manually by the customer via different methods in Process Monitoring.
        /// </summary>
        public const string LoadHigh = "e42fb89d-7072-4078-aed8-c4edae0e2d9a";

        /// <summary>
        /// Intense chatter vibration condition, Machining should be avoided!
        /// </summary>
        public const string ChatterIntense = "214d95fb-c1ec-4844-b2c0-a93f9b74259a";

        /// <summary>
        /// Chatter vibration above expected level
        /// </summary>
        public const string Chatter = "08feb62b-219a-4ccd-b24d-3fdc2b032400";

        /// <summary>
        /// Forwarded warnings from Sensor Tag.<br />
        /// This status must be set manually by the customer via different methods in Process Monitoring.
        /// </summary>
        public const string ChatterSlight = "4e008433-0af2-4ea3-8ca8-6bfb6a5c631e";

        /// <summary>
        /// The temperature is above expected level, Check machining parameters.
        /// </summary>
        public const string TemperatureOverMax = "08991a51-5398-41b0-b0ae-b71d4ef29a42";

        /// <summary>
        /// Forwarded warnings from Sensor Tag.<br />
        /// This status must be set manually by the customer via different methods in Process Monitoring.
        /// </summary>
        public const string TemperatureHigh = "86ee8d17-4808-480f-b557-c25ea68af571";

        /// <summary>
        /// Temperature too cold, adjust cutting parameters!<br />
        /// This alarm indication is used if a device is mounted in a holder connected to a cooling system, and at the same time the temperature is below the limit defined by "LimitSet".
        /// This indication will also be used if the temperature drops below the defined limit (LimitSet) when the insert goes out of the cut during milling operations.
        /// </summary>
        public const string TemperatureLow = "e853355b-f473-4e0b-99f3-0851a2cbb789";

        /// <summary>
        /// Safe Tool Life high, check preheating values.
        /// </summary>
        public const string InsertDurationHigh = "4421ac1a-8abb-437d-82fc-547844d12044";

        /// <summary>
        /// Safe Tool Life over Max, Replace insert and/or regrind milling cutter body.
        /// </summary>
        public const string InsertDurationOverMax = "50746224-c4ce-41b4-9130-caf299fe59b0";

        /// <summary>
        /// Forwarded warnings from Sensor Tag.<br />
        /// This status must be set manually by the customer via different methods in Process Monitoring.
        /// </summary>
        public const string BatteryLow = "6ce84804-952f-4d33-849f-afc47c9525d0";

        /// <summary>
        /// The device battery energy has reached the critical limit.<br />
        /// If the operator neglects to change the battery, the device will be permanently out of order when the batteries are depleted.<br />
        /// Do not machine any more of the batch before he device has been fitted with new batteries!
        /// </summary>
        public const string BatteryCritical = "97c7676c-5247-45a0-acf4-a608e33e4be7";

        /// <summary>
        /// No status information can be retrieved from the device (Lost connection).<br />
        /// In this situation it is important for you to double check the machine status and the surface finish of the machined component.
        /// </summary>
        public const string NotConnected = "3ac42dc4-fbf5-4fd9-bd42-2011a9362d94";

        /// <summary>
        /// Please, finalize all actions related to the device calibration in the C#+ PM settings tab
        /// </summary>
        public const string Calibration = "eea0000e-9c33-4038-8a37-17238cb399c5";

        /// <summary>
        /// Load is outside of limits!
        /// </summary>
        public const string LoadOutsideOfLimits = "baff2941-45a6-4b41-bdc2-52a59225e633";

        /// <summary>
        /// Deflection is outside of limits!
        /// </summary>
        public const string DeflectionOutsideOfLimits = "5c7b9fe2-3a7f-4aea-8d33-833096cf704a";

        /// <summary>
        /// Vibration is outside of limits!
        /// </summary>
        public const string VibrationOutsideOfLimits = "8a5477b2-7a64-439e-ad6a-af5e6dbfb3b8";

        /// <summary>
        /// The temperature is out of range. Check that the Temperature range is set on "T1 &lt; 0 &lt; T2"
        /// </summary>
        public const string TemperatureOutsideOfLimits = "5974b8f1-95f1-4fda-8a6a-5ae1cdc17a1f";

        /// <summary>
        /// The wake-up device connection is lost, connection issues with Sensor tag, possibly caused by RD tag moved out of range of Reader.
        /// </summary>
        public const string Reconnecting = "1dc8e3b7-498c-436d-abbc-d16b68ac762c";
        /// <summary>
        /// ConnectionUnreliable, check signal level, check battery status. Possibly caused by Sensor Tag being temporarily out of range of RD Tag.
        /// </summary>
        public const string ConnectionUnreliable = "67f10291-f86a-448d-91f8-384cebcd7712";

        /// <summary>
        /// Lost connection, connection issues with Sensor tag.
        /// </summary>
        public const string LostConnection = "244d0cc9-fce0-49b0-a4bd-714acd97bb79";

        /// <summary>
        /// Sensor is not connected, check Sensor, Tag or connection.
        /// </summary>
        public const string SensorMissing = "d73d0c50-b5b2-4cec-9b3d-0f9a502d411c";

        /// <summary>
        /// Indication that a new load series has started
        /// </summary>
        public const string LoadLimitSet = "f082a0ec-8ae9-46ff-b182-a28e57aadf65";

        /// <summary>
        /// Indication that a new vibration series has started
        /// </summary>
        public const string VibrationLimitSet = "daf417dd-b390-4453-913b-33060c62d744";

        /// <summary>
        /// Indication that a new temperature series has started
        /// </summary>
        public const string TemperatureLimitSet = "304e3955-bedd-4f7b-bb9d-e42b1fb36ed6";

        /// <summary>
        /// Indication that a new deflection series has started
        /// </summary>
        public const string DeflectionLimitSet = "5941f2aa-8e70-4e1e-9c7f-57bd3966e18d";
        /// <summary>
        /// Returns WarningState based on the status guid, see <see cref="ProcessStatusEnum.PointOfInterestGuid"/>
        /// </summary>
        public static WarningState GetWarningState(Guid pointOfInterstGuid)
        {
            return ProcessStatusEntries.Value[pointOfInterstGuid].WarningState;
        }

        /// <summary>
        /// Returns translation key based on the status guid, see <see cref="ProcessStatusEnum.PointOfInterestGuid"/>
        /// </summary>
        public static string GetTextKey(Guid pointOfInterstGuid)
        {
            return ProcessStatusEntries.Value[pointOfInterstGuid].Text;
        }

        private static Lazy<Dictionary<Guid,ProcessStatusEntry>> ProcessStatusEntries { get; } = new Lazy<Dictionary<Guid, ProcessStatusEntry>>(() =>
                                                                                                                                         {
                                                                                                                                             Dictionary<Guid, ProcessStatusEntry> entries = new Dictionary<Guid, ProcessStatusEntry>();

                                                                                                                                             foreach (KeyValuePair<ProcessStatusEnum, ProcessStatusEntry> kvp in ProcessStatusCollection.Statuses)
                                                                                                                                             {
                                                                                                                                                 entries.Add(kvp.Value.PointOfInterestGuid,
                                                                                                                                                             kvp.Value);
                                                                                                                                             }

                                                                                                                                             return entries;
                                                                                                                                         }
                                                                                                                                        );
    }
}
