/*
 * Defines the numeric ids of a versioned blob format, the entry type each id is read as, and the
 * numeric range each id falls in. The ID_ constants are the single source for the rest of the
 * class. ChangeVersionToRead maps each constant to its name and entry type for a given blob
 * version. BlobIds builds an id-to-name map from the same constants by reflection and caches it in
 * _blobIds. The Is... predicates test an id against the START_BLOB_ID_RANGE_ bounds, and
 * InitializeBlobData hands the current version and ChangeVersionToRead to
 * BlobDataSpecification.Initialize.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors.Blob.OldOld;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld
{
    /// <summary>
    /// Every member is static, so the id constants, the cached name map and the range tests are
    /// shared by all callers in the process.
    /// </summary>
    public static class SilentToolsBlobSpecification
    {
        #region Protocol
        /// <summary>
        /// Version number passed to BlobDataSpecification.Initialize. ChangeVersionToRead gives
        /// version 1 its own branch, while 2 and every other value take its second branch.
        /// </summary>
        public const int CURRENT_BLOB_VERSION = 2;
        /// <summary>
        /// Lower bound of the special range, which runs from 1 to 16383 (one below
        /// START_BLOB_ID_RANGE_STRINGS). Id 0 lies below it and so belongs to none of the ranges
        /// that IsInRange knows. The int-valued ids and the two sensor ids live in this range.
        /// </summary>
        public const ushort START_BLOB_ID_RANGE_SPECIALS = 1;
        /// <summary>
        /// Strings run from 16384 to 24575. Each start value is also the exclusive upper limit of
        /// the range before it, so moving one start value resizes two ranges at once.
        /// </summary>
        public const ushort START_BLOB_ID_RANGE_STRINGS = 16384;
        /// <summary>
        /// Booleans run from 24576 to 32767. No ID_ constant in this class falls in this range, so
        /// IsBoolean is false for every key in BlobIds.
        /// </summary>
        public const ushort START_BLOB_ID_RANGE_BOOLEANS = 24576;
        /// <summary>
        /// Doubles start here and run to the ushort maximum, 65535, because IsDouble checks only
        /// this lower bound.
        /// </summary>
        public const ushort START_BLOB_ID_RANGE_DOUBLES = 32768;
        /// <summary>
        /// The double ids are consecutive from the range start, so each trailing offset equals the
        /// id minus 32768; for example, ID_SAMPLE_RATE is 32800, offset 32. A new double id should
        /// take the next free value, 32811, and needs a matching BlobEntryDouble line in both
        /// branches of ChangeVersionToRead.
        /// </summary>
        public const ushort ID_TEMPERATURE_DISPLAY_MINIMUM = 32768; //DOUBLE (32768+0)
        public const ushort ID_TEMPERATURE_DISPLAY_MAXIMUM = 32769; //DOUBLE (32768+1)
        public const ushort ID_TEMPERATURE_WARNING_LOW = 32770; //DOUBLE (32768+2)
        public const ushort ID_TEMPERATURE_WARNING_HIGH = 32771; //DOUBLE (32768+3)
        public const ushort ID_TEMPERATURE_WARNING_CRITICAL = 32772; //DOUBLE (32768+4)
        public const ushort ID_TEMPERATURE_CALIBRATION_FACTOR = 32773; //DOUBLE (32768+5)
        public const ushort ID_LOAD_WARNING_HIGH = 32774; //DOUBLE (32768+6)
        public const ushort ID_LOAD_WARNING_CRITICAL = 32775; //DOUBLE (32768+7)
        public const ushort ID_LOAD_FORCE_MAXIMUM = 32776; //DOUBLE (32768+8)
        public const ushort ID_TOOL_SETUP_OFFSET_ANGLE = 32777; //DOUBLE (32768+9)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MINIMUM = 32778; //DOUBLE (32768+10)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MAXIMUM = 32779; //DOUBLE (32768+11)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_FINISHING = 32780; //DOUBLE (32768+12)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_MEDIUM = 32781; //DOUBLE (32768+13)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_ROUGHING = 32782; //DOUBLE (32768+14)
        public const ushort ID_DISPLACEMENT_SEARCH_MINIMUM_HZ = 32783; //DOUBLE (32768+15)
        public const ushort ID_DISPLACEMENT_SEARCH_MAXIMUM_HZ = 32784; //DOUBLE (32768+16)
        public const ushort ID_VIBRATION_LEVEL_DISPLAY_MINIMUM = 32785; //DOUBLE (32768+17)
        public const ushort ID_VIBRATION_LEVEL_DISPLAY_MAXIMUM = 32786; //DOUBLE (32768+18)
        public const ushort ID_VIBRATION_LEVEL_ACCEPTABLE = 32787; //DOUBLE (32768+19)
        public const ushort ID_VIBRATION_LEVEL_NOT_ACCEPTABLE = 32788; //DOUBLE (32768+20)
        public const ushort ID_VIBRATION_SEARCH_MINIMUM_HZ = 32789; //DOUBLE (32768+21)
        public const ushort ID_VIBRATION_SEARCH_MAXIMUM_HZ = 32790; //DOUBLE (32768+22)
        public const ushort ID_VIBRATION_LEVEL_WARNING_SLIGHT = 32791; //DOUBLE (32768+23)
        public const ushort ID_VIBRATION_LEVEL_WARNING = 32792; //DOUBLE (32768+24)
        public const ushort ID_VIBRATION_LEVEL_WARNING_INTENSE = 32793; //DOUBLE (32768+25)
        public const ushort ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_IN = 32794; //DOUBLE (32768+26)
        public const ushort ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_OUT = 32795; //DOUBLE (32768+27)
        public const ushort ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_IN = 32796; //DOUBLE (32768+28)
        public const ushort ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_OUT = 32797; //DOUBLE (32768+29)
        public const ushort ID_INSERT_DURATION_MINUTES_WARNING = 32798; //DOUBLE (32768+30)
        public const ushort ID_INSERT_DURATION_MINUTES_WARNING_OVER = 32799; //DOUBLE (32768+31)
        public const ushort ID_SAMPLE_RATE = 32800; //DOUBLE (32768+32)
        public const ushort ID_FILTER_CUTOFF_FREQUENCY = 32801; //DOUBLE (32768+33)
        public const ushort ID_LOAD_FORCE_MAXIMUM_X = 32802; //DOUBLE (32768+34)
        public const ushort ID_LOAD_FORCE_MAXIMUM_Y = 32803; //DOUBLE (32768+35)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_MINIMUM = 32804; //DOUBLE (32768+36)
        public const ushort ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM = 32805; //DOUBLE (32768+37)
        public const ushort ID_VIBRATION_LEVEL_MINIMUM = 32806; //DOUBLE (32768+38)
        public const ushort ID_VIBRATION_LEVEL_MAXIMUM = 32807; //DOUBLE (32768+39)
        public const ushort ID_IN_CUT_THRESHOLD = 32808; //DOUBLE (32768+40)
        public const ushort ID_TOOL_MAX_LOAD = 32809; // DOUBLE (32768+41) Added in 1.2
        /// <summary>
        /// Last double id. The values 32768 through 32810 give 43 double ids, and each is
        /// registered as BlobEntryDouble in ChangeVersionToRead.
        /// </summary>
        public const ushort ID_TOOL_MAX_COOLANT_PRESSURE = 32810; //DOUBLE (32768+42) Added in v 1.2

        /// <summary>
        /// Int ids are offsets from START_BLOB_ID_RANGE_SPECIALS: 1+0 gives 1, and 1+9 gives 10 for
        /// ID_BLOB_VERSION. Offsets 4 and 5 (ids 5 and 6) are not used in this block because
        /// ID_ACCELEROMETER and ID_STRAIN_GAUGE hold those values.
        /// </summary>
        public const ushort ID_IN_CUT_SAFE_TIME_MILLISECONDS_IN = START_BLOB_ID_RANGE_SPECIALS + 0; //INT(1+0)
        public const ushort ID_IN_CUT_SAFE_TIME_MILLISECONDS_OUT = START_BLOB_ID_RANGE_SPECIALS + 1; //INT(1+1)
        public const ushort ID_FFT_WINDOW_SIZE = START_BLOB_ID_RANGE_SPECIALS + 2; //INT(3)
        public const ushort ID_PACKET_SAMPLES = START_BLOB_ID_RANGE_SPECIALS + 3; //INT(4)
        /// <summary>
        /// Offset 6 gives id 7, which resumes the sequence after the two sensor ids 5 and 6.
        /// </summary>
        public const ushort ID_SURFACE_ROUGHNESS_ACCELEROMETER_INDEX = START_BLOB_ID_RANGE_SPECIALS + 6; //INT(7)
        public const ushort ID_VIBRATION_ACCELEROMETER_INDEX = START_BLOB_ID_RANGE_SPECIALS + 7; //INT(8)
        public const ushort ID_ORIENTATION_ACCELEROMETER_INDEX = START_BLOB_ID_RANGE_SPECIALS + 8; //INT(9)
        /// <summary>
        /// Id 10 is the highest special id in use, and it is read as BlobEntryInt like the other
        /// offsets in this block.
        /// </summary>
        public const ushort ID_BLOB_VERSION = START_BLOB_ID_RANGE_SPECIALS + 9; //INT (10)

        /// <summary>
        /// These are written as plain numbers rather than offsets, yet 5 and 6 still lie in the
        /// special range, so IsSpecial is true for them. ChangeVersionToRead registers them with
        /// the sensor entry types instead of BlobEntryInt. A new special id must avoid both values,
        /// or BlobIds and ChangeVersionToRead throw on the duplicate key.
        /// </summary>
        public const ushort ID_ACCELEROMETER = 5;
        public const ushort ID_STRAIN_GAUGE = 6;

        /// <summary>
        /// String ids are offsets from 16384, which gives 16384 and 16385, and both are read as
        /// BlobEntryString.
        /// </summary>
        public const ushort ID_TOOL_COMMON_NAME = START_BLOB_ID_RANGE_STRINGS + 0; //STRING (16384+0)
        public const ushort ID_TOOL_ADAPTER_NAME = START_BLOB_ID_RANGE_STRINGS + 1; //STRING (16384+1)
        #endregion Protocol

        /// <summary>
        /// Cache behind BlobIds, null until its getter first runs. Its name lacks the ID_ prefix,
        /// so the reflection scan there skips it.
        /// </summary>
        private static Dictionary<ushort, string> _blobIds;

        /// <summary>
        /// Registers this specification by passing ChangeVersionToRead as a method group. The id
        /// map for a version is therefore produced only when that delegate is called with a version
        /// number.
        /// </summary>
        public static void InitializeBlobData()
        {
            BlobDataSpecification.Initialize(CURRENT_BLOB_VERSION, ChangeVersionToRead);
        }

        /// <summary>
        /// Builds, for one blob version, a map from each id to its constant name and the entry type
        /// used to read it. Both branches list the same 55 ids with the same types: 43 doubles, 8
        /// ints, 2 sensors and 2 strings. A change meant for one version only must therefore go
        /// into that version's branch alone.
        /// </summary>
        public static Dictionary<ushort, KeyValuePair<string, System.Type>> ChangeVersionToRead(int version)
        {
            // A new dictionary is made on each call, so a caller may modify the result without
            // affecting the maps returned by later calls.
            Dictionary<ushort, KeyValuePair<string, System.Type>> changedIds = new();
            // Only the exact value 1 selects this branch. Version 2 (the current one), 0, negative
            // values and any higher number all go to the else branch until another case is added.
            if (version == 1)
            {
                // Each value pairs the nameof of the constant with its entry type. Renaming a
                // constant changes the stored name, which still matches the name BlobIds reads by
                // reflection. Dictionary.Add throws ArgumentException on a repeated key, so two
                // constants sharing a value would make this method throw in both branches.
                changedIds.Add(ID_TEMPERATURE_DISPLAY_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_DISPLAY_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_DISPLAY_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_DISPLAY_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_WARNING_LOW, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_WARNING_LOW), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_WARNING_HIGH, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_WARNING_HIGH), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_WARNING_CRITICAL, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_WARNING_CRITICAL), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_CALIBRATION_FACTOR, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_CALIBRATION_FACTOR), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_WARNING_HIGH, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_WARNING_HIGH), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_WARNING_CRITICAL, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_WARNING_CRITICAL), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_FORCE_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_FORCE_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TOOL_SETUP_OFFSET_ANGLE, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_SETUP_OFFSET_ANGLE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_FINISHING, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_FINISHING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_MEDIUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_MEDIUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_ROUGHING, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_ROUGHING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_DISPLACEMENT_SEARCH_MINIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_DISPLACEMENT_SEARCH_MINIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_DISPLACEMENT_SEARCH_MAXIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_DISPLACEMENT_SEARCH_MAXIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_DISPLAY_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_DISPLAY_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_DISPLAY_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_DISPLAY_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_ACCEPTABLE, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_ACCEPTABLE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_NOT_ACCEPTABLE, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_NOT_ACCEPTABLE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_SEARCH_MINIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_SEARCH_MINIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_SEARCH_MAXIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_SEARCH_MAXIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_WARNING_SLIGHT, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_WARNING_SLIGHT), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_WARNING, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_WARNING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_WARNING_INTENSE, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_WARNING_INTENSE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_IN, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_IN), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_OUT, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_OUT), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_IN, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_IN), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_OUT, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_OUT), typeof(BlobEntryDouble)));
                changedIds.Add(ID_INSERT_DURATION_MINUTES_WARNING, new KeyValuePair<string, System.Type>(nameof(ID_INSERT_DURATION_MINUTES_WARNING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_INSERT_DURATION_MINUTES_WARNING_OVER, new KeyValuePair<string, System.Type>(nameof(ID_INSERT_DURATION_MINUTES_WARNING_OVER), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SAMPLE_RATE, new KeyValuePair<string, System.Type>(nameof(ID_SAMPLE_RATE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_FILTER_CUTOFF_FREQUENCY, new KeyValuePair<string, System.Type>(nameof(ID_FILTER_CUTOFF_FREQUENCY), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_FORCE_MAXIMUM_X, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_FORCE_MAXIMUM_X), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_FORCE_MAXIMUM_Y, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_FORCE_MAXIMUM_Y), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_THRESHOLD, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_THRESHOLD), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TOOL_MAX_LOAD, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_MAX_LOAD), typeof(BlobEntryDouble)));
                // Ids 32809 and 32810 are registered in this version 1 branch as well as in the
                // else branch, so a version 1 read also maps them to BlobEntryDouble.
                changedIds.Add(ID_TOOL_MAX_COOLANT_PRESSURE, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_MAX_COOLANT_PRESSURE), typeof(BlobEntryDouble)));


                // Special-range ids that carry integers use BlobEntryInt. Ids 1 to 4 and 7 to 10
                // are registered here.
                changedIds.Add(ID_IN_CUT_SAFE_TIME_MILLISECONDS_IN, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_SAFE_TIME_MILLISECONDS_IN), typeof(BlobEntryInt)));
                changedIds.Add(ID_IN_CUT_SAFE_TIME_MILLISECONDS_OUT, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_SAFE_TIME_MILLISECONDS_OUT), typeof(BlobEntryInt)));
                changedIds.Add(ID_FFT_WINDOW_SIZE, new KeyValuePair<string, System.Type>(nameof(ID_FFT_WINDOW_SIZE), typeof(BlobEntryInt)));
                changedIds.Add(ID_PACKET_SAMPLES, new KeyValuePair<string, System.Type>(nameof(ID_PACKET_SAMPLES), typeof(BlobEntryInt)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_ACCELEROMETER_INDEX, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_ACCELEROMETER_INDEX), typeof(BlobEntryInt)));
                changedIds.Add(ID_VIBRATION_ACCELEROMETER_INDEX, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_ACCELEROMETER_INDEX), typeof(BlobEntryInt)));
                changedIds.Add(ID_ORIENTATION_ACCELEROMETER_INDEX, new KeyValuePair<string, System.Type>(nameof(ID_ORIENTATION_ACCELEROMETER_INDEX), typeof(BlobEntryInt)));
                // The blob version number is itself an entry: id 10, read as an int.
                changedIds.Add(ID_BLOB_VERSION, new KeyValuePair<string, System.Type>(nameof(ID_BLOB_VERSION), typeof(BlobEntryInt)));

                // The namespace is written relative to the enclosing Eldatix.Mitedor.BrameNia
                // namespace and resolves to the same namespace the using directive imports. Ids 5
                // and 6 get their own sensor entry types.
                changedIds.Add(ID_ACCELEROMETER, new KeyValuePair<string, System.Type>(nameof(ID_ACCELEROMETER), typeof(Electronics.Sensors.Blob.OldOld.BlobEntryAccelerometer)));
                changedIds.Add(ID_STRAIN_GAUGE, new KeyValuePair<string, System.Type>(nameof(ID_STRAIN_GAUGE), typeof(Electronics.Sensors.Blob.OldOld.BlobEntryStrainGauge)));

                // Both string-range ids, 16384 and 16385, are read as BlobEntryString.
                changedIds.Add(ID_TOOL_COMMON_NAME, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_COMMON_NAME), typeof(BlobEntryString)));
                changedIds.Add(ID_TOOL_ADAPTER_NAME, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_ADAPTER_NAME), typeof(BlobEntryString)));
            }
            else
            {
                // Branch for every version other than 1. Any ID_ constant left out of this branch
                // has no entry type for those versions, so new ids must be added here as well.
                changedIds.Add(ID_TEMPERATURE_DISPLAY_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_DISPLAY_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_DISPLAY_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_DISPLAY_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_WARNING_LOW, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_WARNING_LOW), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_WARNING_HIGH, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_WARNING_HIGH), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_WARNING_CRITICAL, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_WARNING_CRITICAL), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TEMPERATURE_CALIBRATION_FACTOR, new KeyValuePair<string, System.Type>(nameof(ID_TEMPERATURE_CALIBRATION_FACTOR), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_WARNING_HIGH, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_WARNING_HIGH), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_WARNING_CRITICAL, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_WARNING_CRITICAL), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_FORCE_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_FORCE_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TOOL_SETUP_OFFSET_ANGLE, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_SETUP_OFFSET_ANGLE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_DISPLAY_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_FINISHING, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_FINISHING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_MEDIUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_MEDIUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_ROUGHING, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_ROUGHING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_DISPLACEMENT_SEARCH_MINIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_DISPLACEMENT_SEARCH_MINIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_DISPLACEMENT_SEARCH_MAXIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_DISPLACEMENT_SEARCH_MAXIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_DISPLAY_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_DISPLAY_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_DISPLAY_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_DISPLAY_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_ACCEPTABLE, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_ACCEPTABLE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_NOT_ACCEPTABLE, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_NOT_ACCEPTABLE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_SEARCH_MINIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_SEARCH_MINIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_SEARCH_MAXIMUM_HZ, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_SEARCH_MAXIMUM_HZ), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_WARNING_SLIGHT, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_WARNING_SLIGHT), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_WARNING, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_WARNING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_WARNING_INTENSE, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_WARNING_INTENSE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_IN, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_IN), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_OUT, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_VIBRATION_AVERAGE_SHORT_THRESHOLD_OUT), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_IN, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_IN), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_OUT, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_FORCE_AVERAGE_SHORT_THRESHOLD_OUT), typeof(BlobEntryDouble)));
                changedIds.Add(ID_INSERT_DURATION_MINUTES_WARNING, new KeyValuePair<string, System.Type>(nameof(ID_INSERT_DURATION_MINUTES_WARNING), typeof(BlobEntryDouble)));
                changedIds.Add(ID_INSERT_DURATION_MINUTES_WARNING_OVER, new KeyValuePair<string, System.Type>(nameof(ID_INSERT_DURATION_MINUTES_WARNING_OVER), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SAMPLE_RATE, new KeyValuePair<string, System.Type>(nameof(ID_SAMPLE_RATE), typeof(BlobEntryDouble)));
                changedIds.Add(ID_FILTER_CUTOFF_FREQUENCY, new KeyValuePair<string, System.Type>(nameof(ID_FILTER_CUTOFF_FREQUENCY), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_FORCE_MAXIMUM_X, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_FORCE_MAXIMUM_X), typeof(BlobEntryDouble)));
                changedIds.Add(ID_LOAD_FORCE_MAXIMUM_Y, new KeyValuePair<string, System.Type>(nameof(ID_LOAD_FORCE_MAXIMUM_Y), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_LEVEL_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_MINIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_MINIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_VIBRATION_LEVEL_MAXIMUM, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_LEVEL_MAXIMUM), typeof(BlobEntryDouble)));
                changedIds.Add(ID_IN_CUT_THRESHOLD, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_THRESHOLD), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TOOL_MAX_LOAD, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_MAX_LOAD), typeof(BlobEntryDouble)));
                changedIds.Add(ID_TOOL_MAX_COOLANT_PRESSURE, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_MAX_COOLANT_PRESSURE), typeof(BlobEntryDouble)));


                // Same int ids and BlobEntryInt type as in the version 1 branch.
                changedIds.Add(ID_IN_CUT_SAFE_TIME_MILLISECONDS_IN, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_SAFE_TIME_MILLISECONDS_IN), typeof(BlobEntryInt)));
                changedIds.Add(ID_IN_CUT_SAFE_TIME_MILLISECONDS_OUT, new KeyValuePair<string, System.Type>(nameof(ID_IN_CUT_SAFE_TIME_MILLISECONDS_OUT), typeof(BlobEntryInt)));
                changedIds.Add(ID_FFT_WINDOW_SIZE, new KeyValuePair<string, System.Type>(nameof(ID_FFT_WINDOW_SIZE), typeof(BlobEntryInt)));
                changedIds.Add(ID_PACKET_SAMPLES, new KeyValuePair<string, System.Type>(nameof(ID_PACKET_SAMPLES), typeof(BlobEntryInt)));
                changedIds.Add(ID_SURFACE_ROUGHNESS_ACCELEROMETER_INDEX, new KeyValuePair<string, System.Type>(nameof(ID_SURFACE_ROUGHNESS_ACCELEROMETER_INDEX), typeof(BlobEntryInt)));
                changedIds.Add(ID_VIBRATION_ACCELEROMETER_INDEX, new KeyValuePair<string, System.Type>(nameof(ID_VIBRATION_ACCELEROMETER_INDEX), typeof(BlobEntryInt)));
                changedIds.Add(ID_ORIENTATION_ACCELEROMETER_INDEX, new KeyValuePair<string, System.Type>(nameof(ID_ORIENTATION_ACCELEROMETER_INDEX), typeof(BlobEntryInt)));
                changedIds.Add(ID_BLOB_VERSION, new KeyValuePair<string, System.Type>(nameof(ID_BLOB_VERSION), typeof(BlobEntryInt)));

                // Same sensor types for ids 5 and 6 as in the version 1 branch.
                changedIds.Add(ID_ACCELEROMETER, new KeyValuePair<string, System.Type>(nameof(ID_ACCELEROMETER), typeof(Electronics.Sensors.Blob.OldOld.BlobEntryAccelerometer)));
                changedIds.Add(ID_STRAIN_GAUGE, new KeyValuePair<string, System.Type>(nameof(ID_STRAIN_GAUGE), typeof(Electronics.Sensors.Blob.OldOld.BlobEntryStrainGauge)));

                changedIds.Add(ID_TOOL_COMMON_NAME, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_COMMON_NAME), typeof(BlobEntryString)));
                changedIds.Add(ID_TOOL_ADAPTER_NAME, new KeyValuePair<string, System.Type>(nameof(ID_TOOL_ADAPTER_NAME), typeof(BlobEntryString)));
            }

            // The returned map is never null or empty, whichever branch ran.
            return changedIds;
        }

        /// <summary>
        /// Reverse lookup from id value to constant name. For example, 32800 maps to
        /// "ID_SAMPLE_RATE" and 5 maps to "ID_ACCELEROMETER". It holds the same 55 ids as either
        /// branch of ChangeVersionToRead, with the same names.
        /// </summary>
        public static Dictionary<ushort, string> BlobIds
        {
            get
            {
                // Only the first read builds the map, and later reads return the same instance. A
                // caller that edits the returned dictionary therefore changes what every later
                // caller sees.
                if (_blobIds == null)
                {
                    _blobIds = new Dictionary<ushort, string>();
                    // DeclaredFields includes const fields. The ID_ prefix filter leaves out
                    // CURRENT_BLOB_VERSION, the START_BLOB_ID_RANGE_ bounds and _blobIds, which
                    // leaves only the id constants.
                    foreach (var @field in typeof(SilentToolsBlobSpecification).GetTypeInfo().DeclaredFields.Where(f => f.Name.StartsWith("ID_")))
                    {
                        // GetValue(null) reads a static field. The unboxing cast to ushort works
                        // because each ID_ field is declared ushort. An ID_ field of another type
                        // would throw InvalidCastException here, and two fields with equal values
                        // would throw ArgumentException from Add.
                        _blobIds.Add((ushort)@field.GetValue(null), @field.Name);
                    }
                }

                return _blobIds;
            }
        }

        /// <summary>
        /// Chooses the predicate for a range by its name and returns that predicate's result for
        /// the id.
        /// </summary>
        public static bool IsInRange(ushort id, string range)
        {
            // The range names are compared exactly and case-sensitively. "Double" matches, but
            // "double", null or any other text falls to the default.
            switch (range)
            {
                case "Double":
                    return IsDouble(id);
                case "Boolean":
                    return IsBoolean(id);
                case "String":
                    return IsString(id);
                case "Special":
                    return IsSpecial(id);
                // An unknown range name yields false rather than an exception, so a caller cannot
                // tell a misspelt name from an id that is outside the range.
                default:
                    return false;
            }
        }

        /// <summary>
        /// True for 32768 through 65535. With no upper bound, every id above the boolean range
        /// counts as a double, so both 32810 and 65535 pass.
        /// </summary>
        public static bool IsDouble(ushort id)
        {
            return id >= SilentToolsBlobSpecification.START_BLOB_ID_RANGE_DOUBLES;
        }

        /// <summary>
        /// Half-open range from 24576 to 32767: 32767 is boolean, and 32768 is not.
        /// </summary>
        public static bool IsBoolean(ushort id)
        {
            return (id >= SilentToolsBlobSpecification.START_BLOB_ID_RANGE_BOOLEANS && id < SilentToolsBlobSpecification.START_BLOB_ID_RANGE_DOUBLES);
        }

        /// <summary>
        /// Half-open range from 16384 to 24575: ID_TOOL_ADAPTER_NAME (16385) passes, and 24576 does
        /// not.
        /// </summary>
        public static bool IsString(ushort id)
        {
            return (id >= SilentToolsBlobSpecification.START_BLOB_ID_RANGE_STRINGS && id < SilentToolsBlobSpecification.START_BLOB_ID_RANGE_BOOLEANS);
        }

        /// <summary>
        /// Half-open range from 1 to 16383: ID_ACCELEROMETER (5) passes, and 0 fails. Together the
        /// four predicates cover 1 through 65535 without overlap, with 0 alone outside all of them.
        /// </summary>
        public static bool IsSpecial(ushort id)
        {
            return (id >= SilentToolsBlobSpecification.START_BLOB_ID_RANGE_SPECIALS && id < SilentToolsBlobSpecification.START_BLOB_ID_RANGE_STRINGS);
        }

        /// <summary>
        /// Walks every id in BlobIds, which builds and caches that map on first use if no earlier
        /// read did. It returns nothing and assigns no field of this class apart from that cache.
        /// </summary>
        public static void CreateCode()
        {
            foreach (var idAndName in BlobIds)
            {
                if (!SilentToolsBlobSpecification.IsBoolean(idAndName.Key) && !SilentToolsBlobSpecification.IsString(idAndName.Key))
                {
                    SilentToolsBlobSpecification.IsSpecial(idAndName.Key);
                }
            }
        }
    }
}
