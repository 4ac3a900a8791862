/*
 * Keeps process-wide static state about which blob format version is being read, and a map from
 * ushort blob ids to a string and Type pair for that version. Initialize must run first: it stores
 * a caller-supplied function that builds the map for a given version, then builds the map for the
 * starting version. CurrentVersion, BlobIdTypeMap and ChangeVersionToRead all throw until
 * Initialize has run. After that, ChangeVersionToRead swaps in the map for another version.
 * Because the state is static, every reader in the process shares it.
 */
using System;
using System.Collections.Generic;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.Blob.OldOld;

public static class BlobDataSpecification
{
    public static int CurrentVersion
    {
        get
        {
            if (IsInitialized == false)
            {
                throw new Exception($"{nameof(BlobDataSpecification)} is not initialized. Please run {nameof(Initialize)} and add values to {nameof(BlobIdTypeMap)}.");
            }

            return _CurrentVersion;
        }
        private set => _CurrentVersion = value;
    }

    private static int _CurrentVersion = -1;
    
    public static bool IsInitialized { get; private set; }

    public const ushort BLOB_ID_MIN = 0;
    public const ushort BLOB_ID_MAX = 65535;
    public const ushort BLOB_ID_VERSION = 10;

    private static Dictionary<ushort, KeyValuePair<string, Type>> _BlobIdTypeMap;
    private static Func<int, Dictionary<ushort, KeyValuePair<string, Type>>> _ChangeVersionToReadAction;

    public static void Initialize(int currentVersion, Func<int, Dictionary<ushort, KeyValuePair<string, Type>>> changeVersionToReadAction)
    {
        // The delegate is checked and stored before it is called. IsInitialized is set last, so if
        // the delegate throws, the class still reports itself as not initialized.
        _ChangeVersionToReadAction = changeVersionToReadAction ?? throw new ArgumentNullException(nameof(changeVersionToReadAction));
        CurrentVersion = currentVersion;
        BlobIdTypeMap = _ChangeVersionToReadAction(currentVersion);
        IsInitialized = true;
    }

    public static Dictionary<ushort, KeyValuePair<string, Type>> BlobIdTypeMap
    {
        get
        {
            if (IsInitialized == false)
            {
                throw new Exception($"{nameof(BlobDataSpecification)} is not initialized. Please run {nameof(Initialize)} and add values to {nameof(BlobIdTypeMap)}.");
            }

            return _BlobIdTypeMap;
        }
        private set => _BlobIdTypeMap = value;
    }

    public static void ChangeVersionToRead(int version)
    {
        if (IsInitialized == false)
        {
            throw new Exception($"{nameof(BlobDataSpecification)} is not initialized. Please run {nameof(Initialize)} and add values to {nameof(BlobIdTypeMap)}.");
        }
        
        // Asking for the version already loaded does nothing and does not call the delegate again.
        if (CurrentVersion != version)
        {
            // The map is rebuilt before CurrentVersion changes, so the log line can show the old
            // and new versions. If the delegate throws, the version still matches the map that
            // remains.
            BlobIdTypeMap = _ChangeVersionToReadAction(version);
            Log.Write(LogLevel.Debug, $"Changed blob level from {CurrentVersion} to {version}");
            CurrentVersion = version;
        }
    }
}
