using System;
using System.Collections.Generic;
using System.Linq;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;

namespace TORRELIO.Abcc.Host.local
{
    /// <summary>
    /// Common abstract base class representation of a local ABCC object. This class provides 
    /// standard functionality of handling objects that implements the standard objects instance model
    /// of having a dynamic list of instances of the same local object. 
    /// </summary>
    /// <typeparam name="T">The type of the local ABCC instance.</typeparam>
    public abstract class Local<T> : ILocal where T : ILocalInstance
    {
        #region Fields



        /// <summary>
        /// Minimum value of valid instance id. Instances start from: 1.
        /// </summary>
        public const ushort MinimumInstanceId = 1;

        /// <summary>
        /// Private member holding a SortedList of instances, sorted by the instance number.
        /// </summary>
        private readonly SortedList<ushort, T> instanceList = new SortedList<ushort, T>();

        /// <summary>
        /// Private member holding the static instance of the local object.
        /// </summary>
        private readonly Lazy<LocalStatic> staticInstance;



        #endregion
        #region Abstract members



        /// <summary>
        /// Creates the local static instance of the local object.
        /// </summary>
        protected abstract LocalStatic CreateStatic();



        #endregion
        #region Constructor



        /// <summary>
        /// Constructor sets the object id and lazily allocates and creates the static instance, if used.
        /// </summary>
        /// <param name="id">the ABCC object id</param>
        public Local(byte id)
        {
            Id = id;
            staticInstance = new Lazy<LocalStatic>(CreateStatic);
        }



        #endregion
        #region ILocal implementation



        public byte Id { get; }

        public LocalStatic StaticObjectInstance => staticInstance.Value;

        /// <summary>
        /// Handles received commands to the Local ABCC ADI Object.
        /// This method either forwards the command to the appropriate Instance or as an error message 
        /// that the instance is not supported, in case no such instance was previously registered.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <returns>The response message.</returns>
        /// <exception cref="ArgumentNullException">Thrown if the incoming paramater <paramref name="message" /> is <c>null</c>, which indicates something very wrong in the system.</exception>
        public Message HandleReceivedCommand(Message message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));
            // based on the instance id, check if it is an instance or the object itself that was targeted
            if (message.InstanceId == 0)
                return staticInstance.Value.HandleReceivedCommand(message);
            // handle all instances
            var instance = Get(message.InstanceId);
            return instance?.HandleReceivedCommand(message) ?? message.NewErrorResponse(ErrorCode.UnsupportedInstance);
        }



        #endregion
        #region Public functions



        /// <summary>
        /// Registers an instance of this object.
        /// </summary>
        /// <param name="instance">The object instance.</param>
        /// <exception cref="ArgumentNullException">Thrown if the incoming parameter, <paramref name="instance"/> is <c>null</c></exception>
        /// <exception cref="InvalidOperationException">Thrown if the instance has already been registered.</exception>
        public void Register(T instance)
        {
            if (instance is null)
                throw new ArgumentNullException(nameof(instance));
            try
            {
                instanceList.Add(instance.Id, instance);
            }
            catch (ArgumentException ex)
            {
                throw new InvalidOperationException($@"The instance #{instance.Id} has already been registered in object #{Id}.", ex);
            }
        }

        public T Get(ushort instanceId)
        {
            return instanceList.TryGetValue(instanceId, out var instance) ? instance : default;
        }

        public T GetInstanceByOrder(int orderIndex)
        {
            return instanceList.Values[orderIndex];
        }

        public IEnumerable<VirtualAttribute> GetVirtualAttributes()
            => StaticObjectInstance
                .GetVirtualAttributes().Select(item => new VirtualAttribute(Id, item.Instance, item.Attribute, item.Value))
                .Concat(instanceList.SelectMany(keyValuePair =>
                    keyValuePair.Value.GetVirtualAttributes().Select(
                        item => new VirtualAttribute(Id, keyValuePair.Key, item.Attribute, item.Value)
                    )));

        #endregion
        #region Protected functions



        /// <summary>
        /// Gets the highest instance number of this object.
        /// </summary>
        /// <returns>the highest instance number, within the range 0 - 65535.</returns>
        protected ushort HighestInstanceNo() => instanceList.Keys.LastOrDefault();

        /// <summary>
        /// Helper method, gets the number of currently registered instances.
        /// </summary>
        /// <returns>The number of registered instances.</returns>
        protected ushort NumberOfInstances() => Convert.ToUInt16(instanceList.Count);



        #endregion
    }
}
