/*
 * Routes action requests from the machine to one observable subject per action type, kept
 * separately for acknowledged and not-acknowledged actions. HandleActionRequest checks
 * cancellation first, then the license, then an optional value validator. Only after those checks
 * does it publish a MachineRequest to that type's subject, and only if the subject exists and its
 * Count is above zero. Consumers get subjects through ActionReceived, which creates them on first
 * use. The lock guards the subject dictionaries.
 */
namespace Eldatix.Mitedor.BrameNia.ClientBackend.MachineIntegration
{
    using Eldatix.Mitedor.BrameNia.Machine.Cpc1;
    using Eldatix.Mitedor.BrameNia.Machine.Data;
    using System;
    using System.Collections.Generic;
    using System.Reactive.Linq;
    using System.Threading;

    /// <summary>
    /// Provides methods and properties for handling action requests from the machine.
    /// </summary>
    internal class ActionHandler
    {
        /// <summary>
        /// Called on every request; if this is null, the license counts as valid.
        /// </summary>
        private readonly Func<bool> _isLicenseInvalid;

        /// <summary>
        /// Holds an optional validator per action type for not-acknowledged actions; a type with no
        /// entry accepts any value.
        /// </summary>
        private readonly Dictionary<int, Predicate<int>>
            _unacknowledgedActionValidators = new Dictionary<int, Predicate<int>>();

        private readonly Dictionary<int, Predicate<int>>
            _acknowledgedActionValidators = new Dictionary<int, Predicate<int>>();

        private readonly Dictionary<int, CountSubject<MachineRequest>>
            _acknowledgedActionSubjects = new Dictionary<int, CountSubject<MachineRequest>>();

        private readonly Dictionary<int, CountSubject<MachineRequest>>
            _unacknowledgedActionSubjects = new Dictionary<int, CountSubject<MachineRequest>>();

        /// <summary>
        /// Lists the action types of each class that are still handled while the license is
        /// invalid.
        /// </summary>
        private readonly HashSet<int>
            _unacknowledgedActionLicenseBypass = new HashSet<int>();

        private readonly HashSet<int>
            _acknowledgedActionLicenseBypass = new HashSet<int>();

        /// <summary>
        /// Serializes the lookups in HandleActionRequest and the lookup-or-insert in GetSubject on
        /// the subject dictionaries.
        /// </summary>
        private readonly Lock lockObject = new Lock();

        public ActionHandler(Func<bool> isLicenseInvalid) {
            this._isLicenseInvalid = isLicenseInvalid;
        }

        private bool IsActionValueValid(ActionRequest request, ActionClass actionClass)
        {
            var validatorDictionary = this.GetValidatorDictionary(actionClass);
            // A missing validator means valid. For example, with validator v => v >= 0 && v <=
            // 100, a value of 150 fails, so the request is flagged out of range.
            return !validatorDictionary.TryGetValue(request.ActionType, out var validator) || validator(request.ActionValue);
        }

        internal void SetActionValueValidator(int actionType, ActionClass actionClass, Predicate<int> validator)
        {
            // Replaces any earlier validator for the same type and class; a null validator throws
            // instead of clearing the entry.
            this.GetValidatorDictionary(actionClass)[actionType] = validator ?? throw new ArgumentNullException(nameof(validator));
        }

        internal void RemoveActionValueValidator(int actionType, ActionClass actionClass)
        {
            this.GetValidatorDictionary(actionClass).Remove(actionType);
        }

        private Dictionary<int, Predicate<int>> GetValidatorDictionary(ActionClass actionClass)
        {
            // An ActionClass outside the two known values throws, and the other two selectors work
            // the same way.
            return actionClass switch
            {
                ActionClass.NotAcknowledged => this._unacknowledgedActionValidators,
                ActionClass.Acknowledged => this._acknowledgedActionValidators,
                _ => throw new NotImplementedException(),
            };
        }

        private bool IsActionLicenseValid(int actionType, ActionClass actionClass)
        {
            // A null delegate or a false result lets every type pass; the bypass set is consulted
            // only when the delegate returns true.
            if (!(this._isLicenseInvalid?.Invoke() ?? false))
            {
                return true;
            }

            var hashSet = this.GetLicenseVerificationHashSet(actionClass);
            return hashSet.Contains(actionType);
        }

        /// <summary>
        /// Adding a type that is already present has no effect.
        /// </summary>
        internal void DisableLicenseVerification(int actionType, ActionClass actionClass)
        {
            var hashSet = this.GetLicenseVerificationHashSet(actionClass);
            hashSet.Add(actionType);
        }

        internal void EnableLicenseVerification(int actionType, ActionClass actionClass)
        {
            var hashSet = this.GetLicenseVerificationHashSet(actionClass);
            hashSet.Remove(actionType);
        }

        private HashSet<int> GetLicenseVerificationHashSet(ActionClass actionClass)
        {
            return actionClass switch
            {
                ActionClass.NotAcknowledged => this._unacknowledgedActionLicenseBypass,
                ActionClass.Acknowledged => this._acknowledgedActionLicenseBypass,
                _ => throw new NotImplementedException(),
            };
        }

        internal void HandleActionRequest(ActionReceivedEventArgs e, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            var actionClass = e.IsAcknowledgedAction ? ActionClass.Acknowledged : ActionClass.NotAcknowledged;

            // A license failure returns without setting any flag on e.
            if (!this.IsActionLicenseValid(e.ActionRequest.ActionType, actionClass))
            {
                return;
            }

            if (!this.IsActionValueValid(e.ActionRequest, actionClass))
            {
                // Tells the caller the value was rejected; IsActionTypeSupported is left
                // untouched.
                e.IsActionValueOutOfRange = true;
                return;
            }

            var subjectDictionary = this.GetSubjectDictionary(actionClass);
            CountSubject<MachineRequest> value;
            bool found;
            // Only the lookup is locked, so OnNext below runs after the lock is released.
            using (lockObject.EnterScope())
            {
                found = subjectDictionary.TryGetValue(e.ActionRequest.ActionType, out value);
            }

            // When no subject exists or its Count is zero, the request is neither marked supported
            // nor published.
            if (found && value.Count > 0)
            {
                e.IsActionTypeSupported = true;
                // Hands subscribers the request, its deferral source and the same cancellation
                // token.
                value.OnNext(new MachineRequest(e.ActionRequest, e.GetDeferral, cancellationToken));
            }
        }

        internal IObservable<MachineRequest> ActionReceived(int actionType, ActionClass actionClass)
        {
            // AsObservable lets callers subscribe without being able to push values; repeated
            // calls for the same type and class share one subject.
            return this.GetSubject(actionType, actionClass).AsObservable();
        }

        private CountSubject<MachineRequest> GetSubject(int actionType, ActionClass actionClass)
        {
            using (lockObject.EnterScope())
            {
                var subjectDictionary = this.GetSubjectDictionary(actionClass);
                if (!subjectDictionary.TryGetValue(actionType, out var value))
                {
                    // Created on first request, so subscriptions can exist before any matching
                    // action arrives.
                    value = new CountSubject<MachineRequest>();
                    subjectDictionary.Add(actionType, value);
                }

                return value;
            }
        }

        private Dictionary<int, CountSubject<MachineRequest>> GetSubjectDictionary(ActionClass actionClass)
        {
            return actionClass switch
            {
                ActionClass.NotAcknowledged => this._unacknowledgedActionSubjects,
                ActionClass.Acknowledged => this._acknowledgedActionSubjects,
                _ => throw new NotImplementedException(),
            };
        }
    }
}
