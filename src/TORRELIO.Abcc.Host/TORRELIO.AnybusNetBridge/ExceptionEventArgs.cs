using System;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// Carries an exception of a given type.
    /// </summary>
    /// <typeparam name="T">The type of the exception.</typeparam>
    public class ExceptionEventArgs<T> : EventArgs where T : Exception
    {
        /// <summary>
        /// Gets the exception.
        /// </summary>
        public T Exception { get; private set; }

        public ExceptionEventArgs(T exception)
        {
            Exception = exception ?? throw new ArgumentNullException(nameof(exception));
        }
    }
}
