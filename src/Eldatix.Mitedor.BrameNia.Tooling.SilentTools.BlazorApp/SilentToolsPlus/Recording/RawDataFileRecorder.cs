/*
 * Records sensor raw data to CSV files, one file per sensor module. Starting a module registers it
 * by GUID and creates a timestamped file through the storage path provider. It then subscribes a
 * line writer to the module's raw data stream by reflection, because the data type is only known
 * at run time. Stopping removes the module, disposes its subscription and then flushes and closes
 * the file.
 */
using Eldatix.Mitedor.Common;
using Eldatix.Mitedor.Common.Collections;
using Eldatix.Mitedor.BrameNia.Electronics;
using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.SilentToolsPlus.Recording;

public class RawDataFileRecorder(IStoragePathProvider storagePathProvider)
{
    private readonly IStoragePathProvider _StoragePathProvider = storagePathProvider ?? throw new ArgumentNullException(nameof(storagePathProvider));
    /// <summary>
    /// Keyed by module GUID; this is the guard that makes a second start, or a stop of a module
    /// that is not recording, do nothing.
    /// </summary>
    public ObservableConcurrentDictionary<Guid, ISensorModule> CurrentlyRecordingSensorModules { get; } = new();

    /// <summary>
    /// Keyed by the module instance itself, so a stop must look it up with the same instance that
    /// the start stored.
    /// </summary>
    public ConcurrentDictionary<ISensorModule, RawDataSubscription> RawDataSubscriptions { get; } = new();


    public bool IsRecording => CurrentlyRecordingSensorModules.Count > 0;

    public async Task StartRecordingAsync(ISensorModule sensorModule, params string[] parameters)
    {
        if (CurrentlyRecordingSensorModules.TryAdd(sensorModule.Information.GUID, sensorModule))
        {
           await StartRecordingImplementationAsync(sensorModule, parameters);
        }
    }

    public void StopRecording(ISensorModule sensorModule)
    {
        if (CurrentlyRecordingSensorModules.TryRemove(sensorModule.Information.GUID, out ISensorModule storedSensorModule))
        {
            // The instance stored at start is passed on rather than the argument, because it is
            // the key in RawDataSubscriptions; a different object with the same GUID would not
            // find the file.
            StopRecordingImplementation(storedSensorModule);
        }
    }

    private async Task StartRecordingImplementationAsync(ISensorModule sensorModule, params string[] parameters)
    {
        // The name combines the local start time, to the second, with the module name, and is
        // placed under the RawData category.
        string path = _StoragePathProvider.GetPathForFile($"{DateTime.Now:yyyy-MM-dd HHmmss}_{sensorModule.Name}.csv", "RawData");
        var rds = new RawDataSubscription(new StreamWriter(File.Create(path)), path);
        if (RawDataSubscriptions.TryAdd(sensorModule, rds))
        {
            rds.Subscription = SubscribeRawData(sensorModule.SpecificSensorModule, rds.RawDataStreamWriter);
        }
    }

    private void StopRecordingImplementation(ISensorModule sensorModule)
    {
        if (RawDataSubscriptions.TryRemove(sensorModule, out var rds))
        {
            // The subscription is disposed first so no more lines are written while the writer is
            // flushed and closed.
            rds.Subscription?.Dispose();
            rds.RawDataStreamWriter.Flush();
            rds.RawDataStreamWriter.Close();
            rds.RawDataStreamWriter.Dispose();
        }
    }

    private static IDisposable SubscribeRawData(ISensorModuleType sensorModule, StreamWriter streamWriter)
    {
        // Stays zero when the module does not report a sample rate; otherwise it is one sample's
        // length, e.g. 500 Hz gives 2 ms, passed to the formatting of each line.
        var samplePeriod = default(TimeSpan);

        if (sensorModule is IBufferSampling bufferSampling)
        {
            samplePeriod = TimeSpan.FromMilliseconds(1000.0 / bufferSampling.SampleRate);
        }

        // Picks the Subscribe overload that takes a source and an onNext action, closed over the
        // module's raw data type; Single throws unless exactly one such overload matches.
        MethodInfo subscribeMethodInfo = typeof(ObservableExtensions).GetMethods()
            .Where(mi => mi.Name == nameof(ObservableExtensions.Subscribe) && mi.ReturnType == typeof(IDisposable) && mi.GetParameters().Length == 2)
            .Single()
            .MakeGenericMethod(sensorModule.RawDataType);

        var genericSubscribeFunc = typeof(RawDataFileRecorder).GetMethod(nameof(GetSubscribeMethod), BindingFlags.NonPublic | BindingFlags.Static)?.MakeGenericMethod(sensorModule.RawDataType);
        var onNextAction = genericSubscribeFunc?.Invoke(null, [streamWriter, samplePeriod]);

        // If the invoke does not yield an IDisposable, a no-op disposable is returned so a stop
        // can always dispose it.
        return subscribeMethodInfo.Invoke(null, [sensorModule.RawDataSource, onNextAction]) as IDisposable ?? Disposable.Create(() => { });
    }

    private static Action<T> GetSubscribeMethod<T>(StreamWriter streamWriter, TimeSpan samplePeriod) where T : IRawData
    {
        // Each raw data item becomes one line in the file.
        return data => streamWriter.WriteLine(data.ToRawDataString(samplePeriod));
    }

}

public class RawDataSubscription(StreamWriter streamWriter, string fileName)
{
    public StreamWriter RawDataStreamWriter { get; } = streamWriter;

    public IDisposable Subscription { get; set; }

    public string FileName { get; } = fileName;
}
