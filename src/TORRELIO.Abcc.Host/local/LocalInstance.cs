/*
 * Dispatches commands received from AB to per-instance handlers and serves registered attributes
 * through them. The constructor registers four handlers for get, set, indexed get and indexed set;
 * derived classes then register attributes. HandleReceivedCommand looks up a handler by command
 * code. Each handler finds the attribute by CmdExt[0], checks that it is implemented and gettable
 * or settable, then moves values through the attribute's functions: fixed-size types as Count
 * elements of DataType.Size bytes, Char as one zero-terminated string. GetVirtualAttributes reads
 * gettable attributes in the same way to build VirtualAttribute records.
 */
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.message;
using TORRELIO.Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace TORRELIO.Abcc.Host.local
{
    /// <summary>
    /// Instance of a local object
    /// </summary>
    public abstract class LocalInstance : ILocalInstance
    {
        private readonly ushort id;
        /// <summary>
        /// Gets the ID of the instance
        /// </summary>
        public ushort Id
        {
            get
            {
                return id;
            }
        }

        /// <summary>
        /// Lookups scan these lists linearly by Id; Register keeps IDs unique, so Find returns at
        /// most one match.
        /// </summary>
        private readonly List<LocalAttribute> attributeList = new List<LocalAttribute>();
        private readonly List<LocalCommand> commandList = new List<LocalCommand>();

        /// <summary>
        /// Class constructor
        /// </summary>
        /// <param name="id">ID of the instance</param>
        protected LocalInstance(ushort id)
        {
            this.id = id;
            // These four codes are taken before any derived constructor body runs, so a derived
            // class that registers another command with one of them gets
            // InvalidOperationException.
            Register(LocalCommand.NewInstance((byte)CommandCode.GetAttribute, HandleGetAttribute));
            Register(LocalCommand.NewInstance((byte)CommandCode.SetAttribute, HandleSetAttribute));
            Register(LocalCommand.NewInstance((byte)CommandCode.GetIndexedAttribute, HandleGetIndexedAttribute));
            Register(LocalCommand.NewInstance((byte)CommandCode.SetIndexedAttribute, HandleSetIndexedAttribute));
        }

        /// <summary>
        /// Called when a command from AB is received
        /// </summary>
        /// <param name="command">The command</param>
        /// <returns>The corresponding response</returns>
        public Message HandleReceivedCommand(Message command)
        {
            if (command == null) throw new ArgumentNullException("command");
            // Find command handler
            var commandHandler = commandList.Find(cand => cand.Id == command.CommandCode);
            // A null result from Find means no handler is registered for the code.
            if (commandHandler != null)
            {
                // Invoke command handling function
                return commandHandler.CommandFunction(command);
            }
            // Commands with no registered handler still get a reply, carrying UnsupportedCommand.
            return command.NewErrorResponse(ErrorCode.UnsupportedCommand);
        }

        /// <summary>
        /// Default handling of GetAttribute command received from AB
        /// </summary>
        /// <param name="command">Received command message</param>
        /// <returns>The corresponding response</returns>
        protected Message HandleGetAttribute(Message command)
        {
            if (command == null) throw new ArgumentNullException("command");
            // Find attribute
            var attribute = attributeList.Find(cand => cand.Id == command.CmdExt[0]);
            // A missing attribute and an unimplemented one both report InvalidCmdExt0, so AB
            // cannot tell them apart.
            if (attribute == null || !attribute.IsImplemented)
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt0);
            }
            if (!attribute.IsGettable)
            {
                return command.NewErrorResponse(ErrorCode.AttributeNotGettable);
            }
            byte[] buffer;
            int index;
            ErrorCode error;
            // Fixed-size path: the response holds Count elements packed back to back.
            if (!DataType.Char.Equals(attribute.DataType))
            {
                // For example, a UInt16 attribute with Count 3 gets a 6-byte buffer, and element i
                // is written at offset 2*i.
                buffer = new byte[attribute.DataType.Size * attribute.Count];
                for (index = 0; index < attribute.Count; index++)
                {
                    error = attribute.GetFunction(new ListSegment<byte>(buffer, attribute.DataType.Size * index, attribute.DataType.Size), index);
                    // The first element error aborts the read and the partly filled buffer is
                    // dropped.
                    if (error != null)
                    {
                        return command.NewErrorResponse(error);
                    }
                }
                return command.NewResponse(buffer);
            }
            else
            {
                // A Char attribute is read as a single value at index 0 into a 255-byte scratch
                // buffer.
                buffer = new byte[255];
                error = attribute.GetFunction(buffer, 0);

                if (error != null)
                {
                    return command.NewErrorResponse(error);
                }
                int zeroTerminationIndex = 0;
                // Finds the first zero byte. For "ABC" the index stops at 3, so 3 bytes are
                // returned without the terminator. If no zero exists, all 255 bytes are sent.
                for (zeroTerminationIndex = 0; zeroTerminationIndex < buffer.Length && buffer[zeroTerminationIndex] != 0; zeroTerminationIndex++) ;
                return command.NewResponse(new ListSegment<byte>(buffer, 0, zeroTerminationIndex));
            }
        }

        /// <summary>
        /// Default handling of GetIndexedAttribute command received from AB
        /// </summary>
        /// <param name="command">Received command message</param>
        /// <returns>The corresponding response</returns>
        protected Message HandleGetIndexedAttribute(Message command)
        {
            if (command == null) throw new ArgumentNullException("command");
            LocalAttribute attribute = attributeList.Find(cand => cand.Id == command.CmdExt[0]);
            if (attribute == null || !attribute.IsImplemented)
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt0);
            }
            if (!attribute.IsGettable)
            {
                return command.NewErrorResponse(ErrorCode.AttributeNotGettable);
            }
            // CmdExt[1] is the element index and must be in 0..Count-1. With Count 2, index 2
            // gives InvalidCmdExt1.
            if (command.CmdExt[1] >= attribute.Count)
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt1);
            }
            // A Char string is not split into elements, so indexed access to it is reported as a
            // bad index.
            if (DataType.Char.Equals(attribute.DataType))
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt1);
            }
            byte[] buffer = new byte[attribute.DataType.Size];
            // The buffer holds exactly one element, and GetFunction receives the requested index.
            ErrorCode error = attribute.GetFunction(buffer, command.CmdExt[1]);

            if (error != null)
            {
                return command.NewErrorResponse(error);
            }
            return command.NewResponse(buffer);
        }

        /// <summary>
        /// Default handling of SetAttribute command received from AB
        /// </summary>
        /// <param name="command">Received command message</param>
        /// <returns>The corresponding response</returns>
        protected Message HandleSetAttribute(Message command)
        {
            if (command == null) throw new ArgumentNullException("command");
            LocalAttribute attribute = attributeList.Find(cand => cand.Id == command.CmdExt[0]);
            if (attribute == null || !attribute.IsImplemented)
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt0);
            }
            if (!attribute.IsSettable)
            {
                return command.NewErrorResponse(ErrorCode.AttributeNotSettable);
            }

            if (!DataType.Char.Equals(attribute.DataType))
            {
                // The data must exactly fill Count elements. A single UInt32 expects 4 bytes: 5
                // bytes give TooMuchData and 3 give NotEnoughData.
                if (command.Data.Count > attribute.DataType.Size * attribute.Count)
                {
                    return command.NewErrorResponse(ErrorCode.TooMuchData);
                }
                else if (command.Data.Count == attribute.DataType.Size * attribute.Count)
                {
                    ErrorCode error = null;
                    // Every element is validated before any is written, so a rejected element
                    // leaves the attribute unchanged. The loop stops at the first error.
                    for (int i = 0; i < attribute.Count && error == null; i++)
                    {
                        error = attribute.ValueValidationFunction(new ReadOnlyListSegment<byte>(command.Data, attribute.DataType.Size * i, attribute.DataType.Size), i, false);
                    }
                    if (error != null)
                    {
                        return command.NewErrorResponse(error);
                    }
                    // Reached only when all elements passed validation; each element gets its own
                    // slice of the data.
                    for (int i = 0; i < attribute.Count; i++)
                    {
                        attribute.SetFunction(new ReadOnlyListSegment<byte>(command.Data, attribute.DataType.Size * i, attribute.DataType.Size), i);
                    }
                    return command.NewResponse();
                }
                else
                {
                    return command.NewErrorResponse(ErrorCode.NotEnoughData);
                }
            }
            else
            {
                // A Char value is validated and stored as one item at index 0, with no length
                // check in this handler.
                ErrorCode error = attribute.ValueValidationFunction(command.Data, 0, false);
                if (error != null)
                {
                    return command.NewErrorResponse(error);
                }
                attribute.SetFunction(command.Data, 0);
                return command.NewResponse();
            }
        }

        /// <summary>
        /// Default handling of SetIndexedAttribute command received from AB
        /// </summary>
        /// <param name="command">Received command message</param>
        /// <returns>The corresponding response</returns>
        protected Message HandleSetIndexedAttribute(Message command)
        {
            if (command == null) throw new ArgumentNullException("command");
            LocalAttribute attribute = attributeList.Find(cand => cand.Id == command.CmdExt[0]);
            if (attribute == null || !attribute.IsImplemented)
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt0);
            }
            if (!attribute.IsSettable)
            {
                return command.NewErrorResponse(ErrorCode.AttributeNotSettable);
            }
            if (DataType.Char.Equals(attribute.DataType))
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt1);
            }

            // An indexed set must carry exactly one element's worth of bytes.
            if (command.Data.Count > attribute.DataType.Size)
            {
                return command.NewErrorResponse(ErrorCode.TooMuchData);
            }
            if (command.Data.Count != attribute.DataType.Size)
            {
                return command.NewErrorResponse(ErrorCode.NotEnoughData);
            }

            // The index is checked after the size checks, so a wrongly sized request with a bad
            // index reports the size error.
            if (command.CmdExt[1] < attribute.Count)
            {
                // The segment covers the whole data, which the checks above fix at one element.
                ReadOnlyListSegment<byte> valueData = new ReadOnlyListSegment<byte>(command.Data, 0, attribute.DataType.Size);
                ErrorCode error = attribute.ValueValidationFunction(valueData, command.CmdExt[1], false);
                if (error != null)
                {
                    return command.NewErrorResponse(error);
                }
                attribute.SetFunction(valueData, command.CmdExt[1]);
                return command.NewResponse();
            }
            else
            {
                return command.NewErrorResponse(ErrorCode.InvalidCmdExt1);
            }
        }

        /// <summary>
        /// Registers a local attribute
        /// </summary>
        /// <param name="attribute">Attribute to register</param>
        protected void Register(LocalAttribute attribute)
        {
            if (attribute == null) throw new ArgumentNullException("attribute");
            // Duplicate IDs are refused so that handler lookups by Id stay unambiguous.
            if (attributeList.Exists(item => item.Id == attribute.Id))
            {
                throw new System.InvalidOperationException("An attribute with ID {0} has already been registered".Format(attribute.Id));
            }
            attributeList.Add(attribute);
        }

        /// <summary>
        /// Registers a local command
        /// </summary>
        /// <param name="command">Command to register</param>
        protected void Register(LocalCommand command)
        {
            if (command == null) throw new ArgumentNullException("command");
            if (commandList.Exists(item => item.Id == command.Id))
            {
                throw new System.InvalidOperationException("A command with ID {0} has already been registered".Format(command.Id));
            }
            commandList.Add(command);
        }

        /// <summary>
        /// Gets all virtual attributes in this instance
        /// Only implemented attributes marked as 'Get' are returned
        /// </summary>
        /// <returns>A list containing all virtual attributes of the instance</returns>
        public virtual IEnumerable<VirtualAttribute> GetVirtualAttributes()
        {
            // Where and Select are deferred, so the getters run each time the result is
            // enumerated, not when this method is called.
            return attributeList.Where(item => IsVirtualAttribute(item)).Select(item =>
            {
                IEnumerable<byte> value;
                if (!item.DataType.Equals(DataType.Char))
                {
                    // Same packing as HandleGetAttribute: element i occupies DataType.Size bytes
                    // at offset Size*i.
                    var rawValue = new byte[item.DataType.Size * item.Count];
                    for (int index = 0; index < item.Count; index++)
                    {
                        item.GetFunction(new ListSegment<byte>(rawValue, item.DataType.Size * index, item.DataType.Size), index);
                    }
                    value = rawValue;
                }
                else
                {
                    // Char values are trimmed at the first zero byte, as in HandleGetAttribute.
                    var buffer = new byte[255];
                    item.GetFunction(buffer, 0);
                    int zeroTerminationIndex = 0;
                    for (zeroTerminationIndex = 0; zeroTerminationIndex < buffer.Length && buffer[zeroTerminationIndex] != 0; zeroTerminationIndex++) ;
                    value = new ListSegment<byte>(buffer, 0, zeroTerminationIndex);
                }
                // Object and instance are left null, which VirtualAttribute.ToBytes writes as 0.
                return new VirtualAttribute(null, null, item.Id, value);
            });
        }

        /// <summary>
        /// Checks whether the attribute is a virtual attribute or not.
        /// May be overridden in derived classes if some but not all read-only attributes are virtual
        /// </summary>
        protected virtual bool IsVirtualAttribute(LocalAttribute localAttribute)
        {
            // By default every gettable attribute counts as virtual.
            return localAttribute.IsGettable;
        }
    }
}
