using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Eldatix.Mitedor.Common.Processing;

namespace Eldatix.Mitedor.BrameNia.Tooling.DataModel;

public class RecordingSource : IDisposable
{
  /// <summary>
  ///   Global reference time, for DateTime clock types, to be used in the data model.
  /// </summary>
  /// <remarks>
  /// To avoid a typical floating point resolution issue that occur when using floating point timestamps
  /// and provide a reference for an absolute time in the data model, we (re)use a <see cref="DateTime"/>
  /// rather than a floating point number in the data book. We still must use TimeSpans, which are <see cref="long"/>
  /// internally, to define the DataPoint timestamps to be compatible with the VideoExport API levels.
  /// 
  /// We could alternatively use a double floating point number to define the timestamps, and this
  /// would result in a "relative" time in the data model, which can be converted to absolute time as follows:
  /// 
  ///     GlobalStartTime + TimeSpan.FromTicks(UtcTimestamp)
  ///
  ///     where
  ///     <see cref="GlobalReferenceTime"/> is the global reference DateTime
  ///     UtcTimestamp is the relative UTC time in ticks
  ///
  /// However, it has its drawbacks when scaling up as it will provide less precision over time, providing a
  /// poorer precision on timestamps over time. </remarks>
  ///
  public static DateTime GlobalReferenceTime { get; } = DateTime.UtcNow;

  private ReplaySubject<IDataPoint> outputBuffer;

  private readonly Subject<IDataPoint> outputSubject;
  private readonly IDisposable         subscription;

  private bool disposedValue;

  public IObservable<IDataPoint> Output => BufferLength.HasValue ? outputBuffer.AsObservable() : outputSubject.AsObservable();
  public ISingleDataSource       InputSource { get; }
  public TimeSpan?               BufferLength { get; }

  public RecordingSource( ISingleDataSource inputSource, DataDescription dataDescription, TimeSpan? bufferLength = null, bool setInitialValue = false )
  {
    InputSource  = inputSource;
    BufferLength = bufferLength;

    if ( bufferLength.HasValue )
    {
      outputBuffer = new ReplaySubject<IDataPoint>( bufferLength.Value );
    }
    else
    {
      outputSubject = new Subject<IDataPoint>();
    }

    var dataType = inputSource.OutputType;
    if ( dataType.IsArray )
    {
      dataType = dataType.GetElementType();
    }

    if ( dataType == null )
    {
      throw new ArgumentException( "Input source output type must be a valid type.", nameof( inputSource ) );
    }

    var dataPointType = typeof( DataPoint<> ).MakeGenericType( dataType );
    var outputProperty = inputSource.GetType().GetProperty( "Output" );

    if ( outputProperty == null )
    {
      throw new ArgumentException( "Input source must implement ISingleOutputProcessingUnit.", nameof( inputSource ) );
    }

    var convertTimeFunction = (Func<long, TimeSpan>)TimeSpan.FromTicks;
    if ( dataDescription.ClockSourceType == ClockType.DateTime )
    {
      var referenceTime = GlobalReferenceTime;

      dataDescription.ReferenceTime = referenceTime;

      convertTimeFunction = ( timeLong ) => DateTime.FromBinary( timeLong ) - referenceTime;
    }

    if ( setInitialValue )
    {
      if ( inputSource.Index.HasValue )
      {
        Handle( inputSource, new IndexedInvalidateEventArgs( inputSource.Index ) );
      }
    }

    inputSource.Invalidated += Handle;

    subscription = Disposable.Create( () => inputSource.Invalidated -= Handle );

    return;

    void Handle( object sender, IndexedInvalidateEventArgs e )
    {
      if ( !e.Index.HasValue )
      {
        return;
      }

      var dataPoint = (IDataPoint)Activator.CreateInstance( dataPointType, convertTimeFunction( e.Index.Value ), outputProperty.GetValue( sender ) );

      if ( dataPoint != null )
      {
        if ( outputBuffer is { IsDisposed: false } )
        {
          outputBuffer.OnNext( dataPoint );
        }

        if ( outputSubject is { IsDisposed: false } )
        {
          outputSubject.OnNext( dataPoint );
        }
      }
    }
  }

  public void ResetOutputBuffer()
  {
    if ( !BufferLength.HasValue )
    {
      return;
    }

    outputBuffer?.Dispose();
    outputBuffer = new ReplaySubject<IDataPoint>( BufferLength.Value );
  }

  protected virtual void Dispose( bool disposing )
  {
    if ( !disposedValue )
    {
      if ( disposing )
      {
        subscription?.Dispose();
        outputBuffer?.Dispose();
        outputSubject?.Dispose();
      }

      disposedValue = true;
    }
  }

  public void Dispose()
  {
    Dispose( true );
    GC.SuppressFinalize( this );
  }
}
