/*
 * Holds mutable text and arguments and raises Updated after each change so that listeners can
 * refresh.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class TextWithArguments
    {
        public string Text { get; private set; }
        public object[] Arguments { get; private set; }

        public event EventHandler? Updated;

        public TextWithArguments(string text, params object[] arguments)
        {
            Text = text;
            Arguments = arguments;
        }

        private void OnUpdated()
        {
            Updated?.Invoke(this, EventArgs.Empty);
        }

        public void UpdateText(string text)
        {
            Text = text;
            OnUpdated();
        }

        public void UpdateArguments(params object[] arguments)
        {
            Arguments = arguments;
            OnUpdated();
        }

        public void UpdateArgument(int index, object argument)
        {
            // Writes into the existing array, which may be the caller's params array; an index
            // outside it throws before Updated fires.
            Arguments[index] = argument;
            OnUpdated();
        }

        /// <summary>
        /// Builds a new instance on every access, so handlers attached to one Empty never see
        /// another.
        /// </summary>
        internal static TextWithArguments Empty => new TextWithArguments(string.Empty, []);
    }
}
