/*
 * Describes a notification button (its label, its style, and whether it closes or submits the
 * notification) and wraps its callback so that running it also raises CallbackRun with the button
 * as sender. The non-generic class takes a parameterless Action. The generic subclass takes a
 * typed argument and hides Callback with its own typed property, while reusing the base
 * constructor and OnCallbackRun.
 */
using System;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Notifications
{
    public class ButtonConfiguration : IButtonConfiguration
    {
        public string Label { get; }

        public ButtonStyle Style { get; }

        public bool WillClose { get; }

        public bool IsSubmit { get; }

        public Action Callback { get; }

        private readonly Action _callbackImplementation;

        /// <summary>
        /// This explicit interface event forwards subscriptions to the internal CallbackRun, so
        /// code holding an IButtonConfiguration subscribes to the same handler list.
        /// </summary>
        event EventHandler IButtonConfiguration.CallbackRun
        {
            add => CallbackRun += value;
            remove => CallbackRun -= value;
        }

        internal event EventHandler CallbackRun;

        /// <summary>
        /// Leaves Callback unset; it is called directly only by subclasses that supply their own
        /// callback.
        /// </summary>
        protected ButtonConfiguration(String label, ButtonStyle style, Boolean willClose, Boolean isSubmit)
        {
            Label = label ?? throw new ArgumentNullException(nameof(label));
            Style = style;
            WillClose = willClose;
            IsSubmit = isSubmit;
        }

        public ButtonConfiguration(String label, ButtonStyle style, Boolean willClose, Boolean isSubmit, Action callback)
            : this(label, style, willClose, isSubmit)
        {
            _callbackImplementation = callback ?? throw new ArgumentNullException(nameof(callback));

            // The caller's callback runs first, and if it throws, CallbackRun is not raised.
            Callback = () =>
            {
                _callbackImplementation();
                OnCallbackRun(this);
            };
        }

        protected virtual void OnCallbackRun(object sender)
        {
            CallbackRun?.Invoke(sender, EventArgs.Empty);
        }
    }

    public class ButtonConfiguration<TCallbackArgument> : ButtonConfiguration
    {
        public new Action<TCallbackArgument> Callback { get; }

        private readonly Action<TCallbackArgument> _callbackImplementation;

        public ButtonConfiguration(String label, ButtonStyle style, Boolean willClose, Boolean isSubmit, Action<TCallbackArgument> callback)
            : base(label, style, willClose, isSubmit)
        {
            _callbackImplementation = callback ?? throw new ArgumentNullException(nameof(callback));

            Callback = t => 
            {
                _callbackImplementation(t);
                OnCallbackRun(this);
            };
        }
    }
}
