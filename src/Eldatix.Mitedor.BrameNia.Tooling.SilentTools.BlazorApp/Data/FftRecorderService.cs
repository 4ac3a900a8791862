/*
 * Records FFT frames from the current tool's surface-quality processing unit into a CSV file while
 * the data-model recorder is recording. The constructor watches the recorder's recording state,
 * and UpdateIsRecording turns each change into StartRecording or StopRecording. StartRecording
 * resubscribes to the FFT output of the unit chosen by tool type and the acceleration flag, then
 * opens a new file. Frames that arrive after the throttle time are written on the thread pool by
 * WriteToFile, with the bucket header written before the first row. The writeLock keeps those
 * writes from overlapping StopRecording closing the stream. Each unsubscribe replaces the
 * cancellation source, which ends the frame subscription.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Collections.Concurrent;
using System.Threading;
using System.IO;
using Eldatix.Mitedor.Common.Processing;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.BrameNia.ClientBackend;
using Eldatix.Mitedor.BrameNia.Tooling.Jalvono;
using Eldatix.Mitedor.Common;
using System.Globalization;
using System.Threading.Tasks;
using Eldatix.Mitedor.BrameNia.ClientBackend.Recording;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class FftRecorderService : IDisposable
{
    private readonly ICurrentToolService CurrentToolService;
    private readonly IDataModelRecorderService RecorderService;
    private readonly IStoragePathProvider storagePathProvider;
    public DataSource<bool> IsAcceleranceSource = new DataSource<bool>(false);
    public DataSource<bool> IsFftRecordingEnabledSource = new DataSource<bool>(false);
    private double[]? fftBucketsInformation;
    bool isBusy = false;
    FileStream? fftStream;
    protected CancellationToken CancelSubscriptionToken;
    private bool disposedValue;
    /// <summary>
    /// Minimum gap, in milliseconds, between written rows; frames arriving sooner are skipped.
    /// </summary>
    private int FileWriteInterval = 500;
    DateTime nextFileWriteTime = DateTime.Now;
    /// <summary>
    /// Set once, at construction; after those ten seconds, every write also flushes the stream.
    /// </summary>
    DateTime flushFileTime = DateTime.Now.AddSeconds(10);
    CancellationTokenSource ComponentCancellationSource = new CancellationTokenSource();
    private bool isRecording;
    private bool isHeaderWritten;
    private readonly SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);

    public bool IsAccelerance => IsAcceleranceSource.Output;
    public bool IsFftRecordingEnabled => IsFftRecordingEnabledSource.Output;
    public FftRecorderService(ICurrentToolService currentToolService, IDataModelRecorderService recorderService, IStoragePathProvider storagePathProvider)
    {
        CurrentToolService = currentToolService;
        RecorderService = recorderService;
        this.storagePathProvider = storagePathProvider;
        isRecording = RecorderService.IsRecording;
        // Concat runs the updates one at a time in notification order, so a stop finishes before a
        // later start begins.
        RecorderService.IsRecordingObservable.Select(isRecording =>
        Observable.FromAsync(async () =>
        {
            await UpdateIsRecording(isRecording);
        })).Concat().Subscribe(CancelSubscriptionToken);
    }

    private async Task UpdateIsRecording(bool newValue)
    {
        if (isRecording && !newValue)
        {
            await StopRecording();
        }

        // Recording starts only on a false-to-true change, and only when FFT recording is enabled
        // at that moment.
        if (!isRecording && newValue && IsFftRecordingEnabled)
        {
            StartRecording();
        }

        // Updated last, so the next call compares against the previous state.
        isRecording = newValue;
    }

    public async Task StopRecording()
    {
        await writeLock.WaitAsync();
        try
        {
            if (fftStream is not null)
            {
                await fftStream.FlushAsync();
                fftStream?.Close();
                fftStream?.Dispose();
                fftStream = null;
            }
        }
        finally
        {
            writeLock.Release();
        }
        // The FFT subscription is cancelled even when no file was open.
        UnsubscribeData();
    }

    public void StartRecording()
    {
        Initiate();
        // Each new file gets its own bucket header row.
        isHeaderWritten = false;
        var fileName = storagePathProvider.GetPathForFile($"fftData_{DateTime.UtcNow:yyyy-MM-ddTHHmmss}.csv", "tmp");
        // FileMode.Create truncates any existing file with the same name.
        fftStream = new FileStream(fileName, FileMode.Create, FileAccess.Write);
    }



    private async Task WriteToFile(double[] data)
    {
        // A frame that arrives while a write is in progress is dropped, not queued.
        if (!isBusy && fftStream is not null)
        {
            isBusy = true;
            await writeLock.WaitAsync();
            try
            {
                // Checked again because StopRecording may have closed the stream while this call
                // waited for the lock.
                if (fftStream is null)
                {
                    return;
                }

                var text = new StringBuilder();

                // The bucket information is read only once, at subscribe time; if it was null
                // then, the file gets no header.
                if (!isHeaderWritten && fftBucketsInformation is not null)
                {
                    // InvariantCulture keeps '.' as the decimal mark, so commas only separate
                    // columns.
                    text.AppendJoin(',', fftBucketsInformation.Select(f => f.ToString(CultureInfo.InvariantCulture)));
                    text.AppendLine();
                    isHeaderWritten = true;
                }

                text.AppendJoin(',', data.Select(d => d.ToString(CultureInfo.InvariantCulture)));
                text.AppendLine();
                var bytes = Encoding.UTF8.GetBytes(text.ToString());
                await fftStream.WriteAsync(bytes, default);

                if (DateTime.Now > flushFileTime)
                {
                    fftStream.Flush();
                }

                // The throttle window counts from the end of this write: the next row is taken no
                // sooner than 500 ms later.
                nextFileWriteTime = DateTime.Now.AddMilliseconds(FileWriteInterval);
            }
            finally
            {
                isBusy = false;
                writeLock.Release();
            }
        }
    }

    void Initiate()
    {
        UnsubscribeData();
        CancelSubscriptionToken = ComponentCancellationSource.Token;
        // The unit is chosen by tool type and by IsAccelerance; any other tool leaves nothing
        // subscribed.
        if (CurrentToolService.CurrentTool is IRDToolRepresentation<SilentToolsPlusTool> silentToolsPlusTool)
        {
            var unitName = IsAccelerance ? "SurfaceQualityProcessing-xFinishBandpass" : "SurfaceQualityProcessing-xIntegrated2";
            if (silentToolsPlusTool.ConnectedTool.Processing.SurfaceQuality.ProcessingUnits.TryGetValue(unitName, out var movingFFTX))
            {
                SubscribeToFFT(movingFFTX);
            }
        }
        else if (CurrentToolService.CurrentTool is IRDToolRepresentation<JalvonoTool> jalvonoTool)
        {
            var unitName = IsAccelerance ? "JalvonoSurfaceQualityProcessing-yFinishBandpass" : "JalvonoSurfaceQualityProcessing-yIntegrated2";
            if (jalvonoTool.ConnectedTool.Processing.SurfaceQuality.ProcessingUnits.TryGetValue(unitName, out var movingFFTX))
            {
                SubscribeToFFT(movingFFTX);
            }
        }
    }

    private void FFT_OnNext(double[] data)
    {
        if (DateTime.Now > nextFileWriteTime)
        {
            // The write is started without awaiting it, so the data source's callback is not held
            // up by file I/O.
            _ = Task.Run(() => WriteToFile(data));
        }
    }

    private void SubscribeToFFT(IDataSource movingFFTX)
    {
        if (movingFFTX is IMultiProcessingUnit processingUnit)
        {
            try
            {
                // Outputs[1] delivers the FFT frames and Outputs[0] the bucket values; any
                // exception while reading them is logged, not thrown.
                if (processingUnit.Outputs[1] is ISingleDataSource<double[]> fftX)
                {
                    fftX.Subscribe(FFT_OnNext, CancelSubscriptionToken);
                }

                if (processingUnit.Outputs[0] is ISingleDataSource<double[]> bucketInformation)
                {
                    fftBucketsInformation = bucketInformation.Output;
                }
            }
            catch (Exception)
            {
                if (Log.CheckLogLevel(LogLevel.Error))
                {
                    Log.Write(LogLevel.Error, "Could not get data from FFT source");
                }
            }
        }
    }

    protected virtual void UnsubscribeData()
    {
        // Cancelling ends every subscription made with the old token; the fresh source lets the
        // next subscription start live.
        ComponentCancellationSource.Cancel();
        ComponentCancellationSource.Dispose();
        ComponentCancellationSource = new CancellationTokenSource();
        CancelSubscriptionToken = ComponentCancellationSource.Token;
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!disposedValue)
        {
            if (disposing)
            {
                UnsubscribeData();
            }

            disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }
}
