namespace TORRELIO.Abcc.Host.events
{
    /// <summary>
    /// Event arguments to subscribe to application data reads
    /// </summary>
    /// <typeparam name="T">Type of value that is read</typeparam>
    public class ApplicationDataReadEventArgs<T> : System.EventArgs
    {
        private readonly int index;
        private readonly T value;

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="value">Value of the application data or command</param>
        /// <param name="index">Index of the application data</param>
        public ApplicationDataReadEventArgs(T value, int index)
        {
            this.index = index;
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
        /// Gets the value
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
