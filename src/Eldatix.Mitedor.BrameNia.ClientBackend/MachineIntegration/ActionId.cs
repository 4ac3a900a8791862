namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration
{
    /// <summary>
    /// Defines the identity of an action request or response.
    /// </summary>
    public struct ActionId
    {
        private readonly long _id;

        private ActionId(int actionType, ActionClass actionClass)
        {
            this._id = ((long)actionType) << 32 | ((long)actionClass)&0xFF;
        }

        /// <summary>
        /// Gets the type of the action.
        /// </summary>
        public int ActionType
        {
            get
            {
                return (int)(this._id >> 32);
            }
        }

        /// <summary>
        /// Gets the class of the action.
        /// </summary>
        public ActionClass ActionClass
        {
            get
            {
                return (ActionClass)(int)(this._id&0xFF);
            }
        }

        /// <summary>
        /// Compares this <see cref="ActionId"/> with another for equality.
        /// </summary>
        /// <param name="obj">The object to compare with this <see cref="ActionId"/>.</param>
        /// <returns><see langword="true"/> if <paramref name="obj"/> represents the same action type and class as this <see cref="ActionId"/>; otherwise <see langword="false"/>.</returns>
        public override bool Equals(object obj)
        {
            if (obj is ActionId)
            {
                var other = (ActionId)obj;
                return this._id == other._id;
            }
            return false;
        }

        /// <summary>
        /// Gets the hashcode of the action id.
        /// </summary>
        /// <returns>The hashcode.</returns>
        public override int GetHashCode()
        {
            return this._id.GetHashCode();
        }

        /// <summary>
        /// Gets an <see cref="ActionId"/> instance that defines a certain action type and action class.
        /// </summary>
        /// <param name="actionType">The type of the action.</param>
        /// <param name="actionClass">The class of the action.</param>
        /// <returns>An action id that defines the specified action type and action class.</returns>
        public static ActionId Get(int actionType, ActionClass actionClass)
        {
            return new ActionId(actionType, actionClass);
        }
    }
}
