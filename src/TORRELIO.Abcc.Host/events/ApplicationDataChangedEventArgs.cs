namespace TORRELIO.Abcc.Host.events
{
    /// <summary>
    /// Event arguments to subscribe to application data state changes
    /// </summary>
    /// <typeparam name="T">Type of value that is changed</typeparam>
    public class ApplicationDataChangedEventArgs<T> : System.EventArgs
    {
        private readonly int index;
        private readonly T previous;
        private readonly T value;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="value">New value of the application data or command</param>
        /// <param name="previous">Previous value of the application data or command</param>
        /// <param name="index">Index of the application data</param>
        public ApplicationDataChangedEventArgs(T value, T previous, int index)
        {
            this.index = index;
            this.previous = previous;
            this.value = value;
        }

        /// <summary>
        /// Gets the index
        /// </summary>
        public int Index
        {
            get
            {
                return index;
            }
        }

        /// <summary>
        /// Gets the previous value
        /// </summary>
        public T Previous
        {
            get
            {
                return previous;
            }
        }

        /// <summary>
        /// Gets the new value
        /// </summary>
        public T Value
        {
            get
            {
                return value;
            }
        }
    }
}
