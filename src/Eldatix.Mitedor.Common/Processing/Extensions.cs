using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace Eldatix.Mitedor.Common.Processing;

/// <summary>
/// Extensions for IObservable
/// Helper functions when using IObservable as input sources for the processing framewrok.
/// </summary>
public static class Extensions
{
    /// <summary>
    /// Subscribes to the IObservable stream and writes the values to System.Diagnostics.Debug.WriteLine with an indexed format string.
    /// </summary>
    /// <param name="dataSource">The IObservable to subscribe to.</param>
    /// <returns>The subscription, on which it is possible to unsubscribe.</returns>
    public static IDisposable SubscribeSystemDiagnosticsDebugWriteLine<T>(this IObservable<LongIndexedValue<T>> dataSource, string outputStringFormat = "{0}")
    {
        return dataSource.Subscribe(x =>
        {
            if(typeof(T).IsArray)
            {
                var array = x.Value as Array;
                string data = "";
                for(int i = 0; i < array.Length; i++)
                {
                    data += array.GetValue(i);
                    if(i < array.Length - 1)
                    {
                        data += ";";
                    }
                }
                System.Diagnostics.Debug.WriteLine("{0}: {1}", x.Index, data);
            }
            else
            {
                System.Diagnostics.Debug.WriteLine("{0}: {1}", x.Index, x.Value);
            }
        });
    }

    /// <summary>
    /// Subscribes to the IObservable stream and writes the values to System.Diagnostics.Debug.WriteLine with a format string.
    /// </summary>
    /// <param name="dataSource">The IObservable to subscribe to.</param>
    /// <returns>The subscription, on which it is possible to unsubscribe.</returns>
    public static IDisposable SubscribeSystemDiagnosticsDebugWriteLine<T>(this IObservable<T> dataSource, string outputStringFormat = "{0}")
    {
        return dataSource.Subscribe(x =>
        {
            if(typeof(T).IsArray)
            {
                var array = x as Array;
                string data = "";
                for(int i = 0; i < array.Length; i++)
                {
                    data += array.GetValue(i);
                    if(i < array.Length - 1)
                    {
                        data += ";";
                    }
                }
                System.Diagnostics.Debug.WriteLine(string.Format(outputStringFormat, data));
            }
            else
            {
                System.Diagnostics.Debug.WriteLine(string.Format(outputStringFormat, x));
            }
        });
    }

    /// <summary>
    /// Tries to convert the IObservable to an ISingleDataSource. If the IObservable is already an ISingleDataSource it will be returned as it is, else the input data will be added to a Datsource.
    /// </summary>
    /// <param name="observable">The source to convert to a single data source.</param>
    /// <returns>A ISingleDataSource with the data source inputs provided.</returns>
    public static ISingleDataSource<T> ToSingleDataSource<T>(this IObservable<T> observable)
    {
        if(observable is ISingleDataSource<T> singleDataSource)
        {
            return singleDataSource;
        }

        var output = new DataSource<T>();
        output.SetDisposable(observable.Subscribe(output.AddData));
        return output;
    }
}
