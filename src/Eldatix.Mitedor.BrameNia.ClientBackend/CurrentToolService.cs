/*
 * Holds the currently selected tool and, whenever it is set to a different instance, raises an
 * event carrying both the previous and the new tool.
 */
using System;
using Eldatix.Mitedor.Common;

namespace Eldatix.Mitedor.BrameNia.ClientBackend
{
public class CurrentToolService : ICurrentToolService
{
        private IToolRepresentation? _CurrentTool;
        public IToolRepresentation? CurrentTool
        {
                get => _CurrentTool;
                set
                {
                        // Interface-typed operands compare by reference, so assigning the same
                        // tool again, or null when already null, raises nothing.
                        if (value != _CurrentTool)
                        {
                                var old = _CurrentTool;

                                _CurrentTool = value;

                                // The field is updated first, so handlers reading CurrentTool
                                // already see the new value.
                                this.OnCurrentToolChanged(old, this._CurrentTool);
                        }
                }
        }


        public event EventHandler<ValueChangedEventArgs<IToolRepresentation?>>? CurrentToolChanged;


        protected void OnCurrentToolChanged(IToolRepresentation? oldTool, IToolRepresentation? newTool)
        {
                this.CurrentToolChanged?.Invoke(this, new ValueChangedEventArgs<IToolRepresentation?>(oldTool, newTool));
        }
}
}
