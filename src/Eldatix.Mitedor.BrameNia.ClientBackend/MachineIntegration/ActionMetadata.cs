namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration
{
    using Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration.Logging;
    using System;

    /// <summary>
    /// Defines information that describes the use of a certain requested or produced machine action.
    /// </summary>
    public class ActionMetadata
    {
        #region ActionMetadata()

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionMetadata"/> class.
        /// </summary>
        /// <param name="name">The name of the action.</param>
        /// <param name="description">An explanation of the action.</param>
        /// <param name="recommendedUse">When and how the action is recommended to be used.</param>
        /// <param name="logEntryText">Delegate method that gets the log entry text for a log
        /// entry of a certain action.</param>
        /// <param name="actionType">The type of the action.</param>
        /// <param name="actionClass">The class of the action.</param>
        /// <param name="direction">The direction of the action (<see cref="ActionDirection.Input"/>
        /// for an input or a response action and <see cref="ActionDirection.Output"/> for an output action.</param>
        /// <param name="isAvailableToUser"><see langword="true"/>If this action should be available to the user to manually trigger form the developer portal,
        /// otherwise <see langword="false"/>.</param>
        public ActionMetadata(
            string name,
            string description,
            string recommendedUse,
            Func<LogEntry, string> logEntryText,
            int actionType,
            ActionClass actionClass,
            ActionDirection direction,
            bool isAvailableToUser = false)
        {
            if (String.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Parameter cannot be null or empty.", nameof(name));
            }
            this.Name = name;
            if (String.IsNullOrEmpty(description))
            {
                throw new ArgumentException("Parameter cannot be null or empty.", nameof(description));
            }
            this.Description = description;
            this.RecommendedUse = recommendedUse;
            this.LogEntryText = logEntryText;
            this.ActionType = actionType;
            this.ActionClass = actionClass;
            this.Direction = direction;
            this.HasValue = false;
            this.IsAvailableToUser = isAvailableToUser;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ActionMetadata"/> class.
        /// </summary>
        /// <param name="name">The name of the action.</param>
        /// <param name="description">An explanation of the action.</param>
        /// <param name="recommendedUse">When and how the action is recommended to be used.</param>
        /// <param name="logEntryText">Delegate method that gets the log entry text for a log
        /// entry of a certain action.</param>
        /// <param name="actionType">The type of the action.</param>
        /// <param name="actionClass">The class of the action.</param>
        /// <param name="direction">The direction of the action (<see cref="ActionDirection.Input"/>
        /// for an input or a response action and <see cref="ActionDirection.Output"/> for an output action.</param>
        /// <param name="isAvailableToUser"><see langword="true"/>If this action should be available to the user to manually trigger form the developer portal,
        /// otherwise <see langword="false"/>.</param>
        /// <param name="maximumValue">An inclusive maximum value that the <see cref="ActionRequest.ActionValue"/> must not exceed.</param>
        /// <param name="minimumValue">An inclusive minimum value that the <see cref="ActionRequest.ActionValue"/> must not be less than.</param>
        /// <param name="unit">The unit of the action value data, or <see langword="null"/> if
        /// the action does not have a value.</param>
        public ActionMetadata(
            string name,
            string description,
            string recommendedUse,
            Func<LogEntry, string> logEntryText,
            int actionType,
            ActionClass actionClass,
            ActionDirection direction,
            bool isAvailableToUser,
            int maximumValue,
            int minimumValue,
            UnitCategory? unit = default)
        : this(
            name,
            description,
            recommendedUse,
            logEntryText,
            actionType,
            actionClass,
            direction,
            isAvailableToUser)
        {
            this.HasValue = true;
            this.MaximumValue = maximumValue;
            this.MinimumValue = minimumValue;
            this.Unit = unit;
        }

        #endregion

        /// <summary>
        /// Gets the name of the function.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets an explanation of the action.
        /// </summary>
        public string Description { get; }

        /// <summary>
        /// Gets information regarding proper contexts of the action's use.
        /// </summary>
        public string RecommendedUse { get; }

        /// <summary>
        /// Gets a delegate method identifying the log entry text of a log entry of a certain action.
        /// </summary>
        public Func<LogEntry, string> LogEntryText { get; }

        /// <summary>
        /// Gets the direction of the action.
        /// </summary>
        public ActionDirection Direction { get; }

        /// <summary>
        /// Gets the type of the action.
        /// </summary>
        public int ActionType { get; }

        /// <summary>
        /// Gets a value indicating whether the action has a value assigned, or whether it is a simple trigger.
        /// </summary>
        public bool HasValue { get; }

        /// <summary>
        /// Gets or sets the maximum value acceptable for the action's <see cref="ActionRequest.ActionValue"/> property.
        /// </summary>
        /// <remarks>The maximum value is inclusive.</remarks>
        public int MaximumValue { get; set; }

        /// <summary>
        /// Gets or sets the minimum value acceptable for the action's <see cref="ActionRequest.ActionValue"/> property.
        /// </summary>
        /// <remarks>The minimum value is inclusive.</remarks>
        public int MinimumValue { get; set; }

        /// <summary>
        /// Gets the unit of the value data.
        /// </summary>
        public UnitCategory? Unit { get; }

        /// <summary>
        /// Gets the action class.
        /// </summary>
        public ActionClass ActionClass { get; }

        /// <summary>
        /// Gets a value indicating weather the action should be available to the user as a manual trigger in the developer portal.
        /// </summary>
        public bool IsAvailableToUser { get; }
    }
}
