using Eldatix.Mitedor.BrameNia.Electronics.Sensors;
using Eldatix.Mitedor.BrameNia.Tooling.DataModel;
using Eldatix.Mitedor.Common.Blob;
using Eldatix.Mitedor.Common.Logging;
using Eldatix.Mitedor.Common.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Pages.Playground.DevelopmentModules.CutFilePlayground
{
	/// <summary>
	/// Sources multiple simultaneous tool strain sources from a cut file data model.
	/// </summary>
	public class CutFileStrainSource : IStrainSource
	{
		private List< Task< (Guid acquisitionGroupId, IEnumerable< KeyValuePair< TimeSpan, double > > measurementSamples) > > rawValues;
		private DataSource< double >[ ] rawSources;
		private List< int > numberOfSamples;
		private string cutFileName;

		public IList< ISingleDataSource< double > > Channels => rawSources ?? Array.Empty< ISingleDataSource< double > >();

		public double SampleRate { get; private set; }

		public int BufferSize { get; private set; }

		/// <summary>
		/// Processes all requested data.
		/// </summary>
		public async Task ProcessAsync( IProgress< double > progress = null )
		{
			// Do nothing if not properly initialized.
			if ( rawSources == null || rawSources.Length == 0 )
			{
				if ( Log.CheckLogLevel( LogLevel.Error ) )
				{
					Log.Write( LogLevel.Error, "Cut file strain source is not properly initialized. Cannot process data." );
				}

				return;
			}

			try
			{
				// Get all sampled values.
				( Guid acquisitionGroupId, IEnumerable< KeyValuePair<TimeSpan, double > > measurementSamples )[ ] valuesTask = await Task.WhenAll( rawValues ?? new List< Task< ( Guid acquisitionGroupId, IEnumerable< KeyValuePair< TimeSpan, double > > measurementSamples ) > >( ) );

				if ( valuesTask == null || valuesTask.Length == 0 )
				{
					return;
				}

				// Find max starting time.
				TimeSpan startTime = ( valuesTask.Select( r => r.measurementSamples.First( ) ) ).Max( kv => kv.Key );

				// Find current sample index for each item, i.e. the number of skipped samples.
				List < IEnumerator< KeyValuePair< TimeSpan, double > > > enumerators = valuesTask.Select( r => r.measurementSamples.GetEnumerator( ) ).ToList();
				int[ ] currentSampleIndex = new int[ enumerators.Count ];

				for ( int i = 0; i < enumerators.Count; i++ )
				{
					IEnumerator< KeyValuePair< TimeSpan, double > > enumerator = enumerators[ i ];

					while ( enumerator.MoveNext( ) && enumerator.Current.Key < startTime )
					{
						currentSampleIndex[ i ]++;
					}
				}

				// All to add.
				int numberOfSamplesToAdd = numberOfSamples               // Nullable. -1 of disconnected.
						?.Select( ( n, i ) => n - currentSampleIndex[ i ] ).Min( ) // N min. current samples, to make sure a oneliner does not fail.
						?? 0;                                            // Manual handling of 0 when null.

				// Round robin until wee need to stop.
				int sampleIndex = 0;
				int progressIncrement = Math.Max( 1, numberOfSamplesToAdd / 100 );

				do
				{
					// Push all raw values.
					for ( int i = 0; i < rawSources.Length; i++ )
					{
						IEnumerator< KeyValuePair< TimeSpan, double > > enumerator = enumerators[ i ];
						rawSources[ i ].AddData( enumerator.Current.Value, enumerator.Current.Key.Ticks, isSignalSample: true );

						currentSampleIndex[ i ]++;
					}

					// Gronk progress.
					if ( sampleIndex++ % progressIncrement == 0 )
					{
						progress?.Report( ( double )sampleIndex / ( double )numberOfSamplesToAdd );
					}

				} while ( enumerators.All( e => e.MoveNext( ) ) );
				
				progress?.Report( 1.0 );
			}
			catch( Exception ex )
			{
				if ( Log.CheckLogLevel( LogLevel.Error ) )
				{
					Log.Write( LogLevel.Error, "Could not parse cut file: {0}", cutFileName );
					Log.Write( LogLevel.Error, "EXCEPTION: {0}", ex.Message );
					Log.Write( LogLevel.Error, "STACKTRACE: {0}", ex.StackTrace );
				}
			}
		}

		/// <summary>
		/// Creates a strain source object from the supplied cut file data model.
		/// </summary>
		public static bool TryCreateFromDataModel( BrameNiaDataModel dataModel, out CutFileStrainSource cutFileStrainSource, out BlobContainer blobContainer )
		{
			cutFileStrainSource = null;
			blobContainer = null;

			// Get strain gauge data descriptions and their IDs.
			List< DataDescription > strainGaugeDataDescriptions = dataModel.DataDescriptions.Where( dd => dd.DataTypeId == Guid.Parse( "a29bd1dd-aef4-4bc1-a4de-9b4873bd9994" ) ).ToList( );
			List< string > strainGaugeDataDescriptionIds = strainGaugeDataDescriptions.SelectMany( dd => dd.ElectronicSourceDeviceIds ?? new List< string >( ) ).Distinct( ).ToList( );

			// Make sure only one is present (i.e. only from one device).
			if ( strainGaugeDataDescriptionIds.Count != 1 )
			{
				return false;
			}

			// Create the strain source and reserve memory.
			cutFileStrainSource = new CutFileStrainSource( )
			{
				cutFileName = dataModel.ShortFileName,
				rawSources = new DataSource< double >[ strainGaugeDataDescriptions.Count ]
			};

			for ( int i = 0; i < cutFileStrainSource.rawSources.Length; i++ )
			{
				cutFileStrainSource.rawSources[ i ] = new DataSource< double >( );
			}

			// Get blob container.
			string electronicSourceId = strainGaugeDataDescriptionIds[ 0 ];

			if ( electronicSourceId != null )
			{
				ElectronicMetadata firstElectronic = dataModel.Tool.Electronics.FirstOrDefault( e => e.DeviceId == electronicSourceId );
				if(firstElectronic != null)
				{
					blobContainer = firstElectronic.Blob;
					if ( blobContainer == null)
					{
						return false;
					}
				}
			}

			// Read all sensors.
			cutFileStrainSource.rawValues = new List<Task< ( Guid acquisitionGroupId, IEnumerable< KeyValuePair<TimeSpan, double > > measurementSamples ) > >( strainGaugeDataDescriptions.Count );
			cutFileStrainSource.numberOfSamples = new List< int >( strainGaugeDataDescriptions.Count );

			// Get buffer sizes.
			List< int? > bufferSizes = strainGaugeDataDescriptions.Select( dd => dd.BufferSize ).Distinct( ).ToList( );
			List< TimeSpan? > samplePeriods = strainGaugeDataDescriptions.Select( dd => dd.SamplePeriod ).Distinct( ).ToList( );

			if ( bufferSizes.Count != 1 || samplePeriods.Count != 1 )
			{
				return false;
			}

			cutFileStrainSource.BufferSize = bufferSizes[ 0 ].GetValueOrDefault( );
			cutFileStrainSource.SampleRate = 1.0 / ( samplePeriods[ 0 ]?.TotalSeconds ?? 0.0 );

			foreach ( DataDescription dataDescription in strainGaugeDataDescriptions.OrderBy( dd => dd.SensorIndex ) )
			{
				cutFileStrainSource.rawValues.Add( dataModel.GetDataSeriesValuesByDataDescriptionAsync( dataDescription ) );
				cutFileStrainSource.numberOfSamples.Add( dataDescription.NumberOfSamples.GetValueOrDefault( ) );
			}

			return true;
		}
	}
}
