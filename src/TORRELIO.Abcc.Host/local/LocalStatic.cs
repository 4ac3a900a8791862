using TORRELIO.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;

namespace TORRELIO.Abcc.Host.local
{
    public class LocalStatic : LocalInstance
    {
        private readonly Func<ushort> getHighestInstanceNoFunction;
        private readonly Func<string> getNameFunction;
        private readonly Func<ushort> getNumberOfInstancesFunction;
        private readonly Func<byte> getRevisionFunction;

        private LocalStatic(LocalStatic.Builder builder) : base(0)
        {
            if (builder == null) throw new ArgumentNullException("builder");
            // Copy call backs
            getHighestInstanceNoFunction = builder.GetHighestInstanceNoCallback();
            getNameFunction = builder.GetNameCallback();
            getNumberOfInstancesFunction = builder.GetNumberOfInstancesCallback();
            getRevisionFunction = builder.GetRevisionCallback();
            // Copy handlers
            foreach (var commandHandler in builder.GetCommandHandlers())
            {
                Register(LocalCommand.NewInstance(commandHandler.Item1, commandHandler.Item2));
            }
            var attrBuilder = new LocalAttribute.Builder();
            attrBuilder.SetDataType(DataType.Char);
            attrBuilder.SetGetter(HandleGetName);
            attrBuilder.SetId(Attribute.Name);
            Register(attrBuilder.Build());
            attrBuilder = new LocalAttribute.Builder();
            attrBuilder.SetDataType(DataType.UInt8);
            attrBuilder.SetGetter(HandleGetRevision);
            attrBuilder.SetId(Attribute.Revision);
            Register(attrBuilder.Build());
            attrBuilder = new LocalAttribute.Builder();
            attrBuilder.SetDataType(DataType.UInt16);
            attrBuilder.SetGetter(HandleGetNumberOfInstances);
            attrBuilder.SetId(Attribute.NumberOfInstances);
            Register(attrBuilder.Build());
            attrBuilder = new LocalAttribute.Builder();
            attrBuilder.SetDataType(DataType.UInt16);
            attrBuilder.SetGetter(HandleGetHighestInstance);
            attrBuilder.SetId(Attribute.HighestInstanceNumber);
            Register(attrBuilder.Build());
        }

        private ErrorCode HandleGetHighestInstance(IList<byte> output, int index)
        {
            Converter.GetBytes(output, getHighestInstanceNoFunction(), false);
            return null;
        }

        private ErrorCode HandleGetName(IList<byte> output, int index)
        {
            Converter.GetBytes(output, getNameFunction());
            return null;
        }

        private ErrorCode HandleGetNumberOfInstances(IList<byte> output, int index)
        {
            Converter.GetBytes(output, getNumberOfInstancesFunction(), false);
            return null;
        }

        private ErrorCode HandleGetRevision(IList<byte> output, int index)
        {
            output[0] = getRevisionFunction();
            return null;
        }

        /// <summary>
        /// Gets the virtual attributes of this instance:
        /// the number of instances and the highest instance number
        /// </summary>
        /// <returns>A list containing the virtual attributes of the instance</returns>
        public override IEnumerable<VirtualAttribute> GetVirtualAttributes()
        {
            // Always add NumberOfInstance and HighestInstanceNumber manually as the user is not allowed to change these
            yield return new VirtualAttribute(null, Id, Attribute.NumberOfInstances, BitConverter.GetBytes(getNumberOfInstancesFunction()));
            yield return new VirtualAttribute(null, Id, Attribute.HighestInstanceNumber, BitConverter.GetBytes(getHighestInstanceNoFunction()));
        }

        public class Attribute
        {
            public static readonly Attribute Name = new Attribute(0x01);
            public static readonly Attribute Revision = new Attribute(0x02);
            public static readonly Attribute NumberOfInstances = new Attribute(0x03);
            public static readonly Attribute HighestInstanceNumber = new Attribute(0x04);

            private readonly byte id;
            public static implicit operator byte(Attribute attr)
            {
                if (attr == null) throw new ArgumentNullException(nameof(attr));
                return attr.id;
            }
            private Attribute(byte id)
            {
                this.id = id;
            }
        }

        /// <summary>
        /// Builds a LocalStatic
        /// </summary>
        public class Builder
        {
            private Func<ushort> getHighestInstanceNoFunction;
            private Func<string> getNameFunction;
            private Func<ushort> getNumberOfInstancesFunction;
            private Func<byte> getRevisionFunction;
            private IList<Tuple<byte,Func<Message, Message>>> commandHandlers = new List<Tuple<byte, Func<Message, Message>>>();

            /// <summary>
            /// Gets the highest instance number callback
            /// </summary>
            /// <returns>The subscribed callback</returns>
            public Func<ushort> GetHighestInstanceNoCallback()
            {
                return getHighestInstanceNoFunction;
            }

            /// <summary>
            /// Subscribes to requests for highest instance number
            /// </summary>
            /// <param name="highestInstanceNoFunction">Callback function that returns the highest instance number of the implemented object</param>
            /// <returns>The invoked object</returns>
            public Builder SetHighestInstanceNoCallback(Func<ushort> highestInstanceNoFunction)
            {
                if (highestInstanceNoFunction == null) throw new ArgumentNullException(nameof(highestInstanceNoFunction));
                this.getHighestInstanceNoFunction = highestInstanceNoFunction;
                return this;
            }

            /// <summary>
            /// Gets the implemented object name callback
            /// </summary>
            /// <returns>The callback</returns>
            public Func<string> GetNameCallback()
            {
                return getNameFunction;
            }

            /// <summary>
            /// Subscribes to requests for the implemented object name
            /// </summary>
            /// <param name="nameFunction">Callback function</param>
            /// <returns>The invoked object</returns>
            public Builder SetNameCallback(Func<string> nameFunction)
            {
                if (nameFunction == null) throw new ArgumentNullException(nameof(nameFunction));
                this.getNameFunction = nameFunction;
                return this;
            }

            /// <summary>
            /// Gets the number of instances callback
            /// </summary>
            /// <returns>The callback</returns>
            public Func<ushort> GetNumberOfInstancesCallback()
            {
                return getNumberOfInstancesFunction;
            }

            /// <summary>
            /// Subscribes to requests for number of object instances
            /// </summary>
            /// <param name="numberOfInstancesFunction">Callback function that returns the number of instances of the implemented object</param>
            /// <returns>The invoked object</returns>
            public Builder SetNumberOfInstancesCallback(Func<ushort> numberOfInstancesFunction)
            {
                this.getNumberOfInstancesFunction = numberOfInstancesFunction;
                return this;
            }

            /// <summary>
            /// Gets the revision callback
            /// </summary>
            /// <returns>The callback</returns>
            public Func<byte> GetRevisionCallback()
            {
                return getRevisionFunction;
            }

            /// <summary>
            /// Subscribes to requests for the implementation revision
            /// </summary>
            /// <param name="revisionFunction">Callback function that returns the implemented revision of the object</param>
            /// <returns>The invoked object</returns>
            public Builder SetRevisionCallback(Func<byte> revisionFunction)
            {
                this.getRevisionFunction = revisionFunction;
                return this;
            }

            /// <summary>
            /// Registers a new command handler for the implemented object
            /// </summary>
            /// <param name="id">ID of the service to handle</param>
            /// <param name="receivedCommandHandler">Callback for handling the service 'id'</param>
            /// <returns>The invoked object</returns>
            public Builder AddCommandHandler(byte id, Func<Message, Message> receivedCommandHandler)
            {
                this.commandHandlers.Add(Tuple.Create(id, receivedCommandHandler));
                return this;
            }

            /// <summary>
            /// Get the complete list of command handlers
            /// </summary>
            /// <returns>List of command handlers</returns>
            public IEnumerable<Tuple<byte, Func<Message, Message>>> GetCommandHandlers()
            {
                return commandHandlers.AsEnumerable();
            }

            /// <summary>
            /// Constructs a new LocalStaticInstance implementation
            /// </summary>
            /// <returns>The new object</returns>
            public LocalStatic Build()
            {
                return new LocalStatic(this);
            }
        }
    }
}
