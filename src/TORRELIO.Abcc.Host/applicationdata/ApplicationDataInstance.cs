/*
 * Holds the element values of one application data instance, typed as T, and exposes them as local
 * attributes and one command. The nested Builder collects the configuration through chained
 * setters, and the private constructor copies it, fills every element with the default value and
 * registers attributes 1 to 8 plus the GetAdiInfo command. Values travel between bytes and T only
 * through the supplied parse and render delegates, and which of these exist decides whether the
 * Values attribute can be read, written and validated. Reads and writes through the indexer raise
 * ValueRead and ValueChanged, and validation raises ValueValidationRequested so handlers can
 * reject a proposed value before it is set.
 */
using System;
using System.Collections.Generic;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Abcc.Host.events;
using TORRELIO.Abcc.Host.local;
using TORRELIO.Abcc.Host.message;
using TORRELIO.Common;

namespace TORRELIO.Abcc.Host.applicationdata
{
    /// <summary>
    /// Convenience class, the idea is to make sure that the compiler catches situations
    /// where the type name of <typeparamref name="T"/> does not match the Abcc data type.<br />
    /// </summary>
    /// <typeparam name="T">A .NET type corresponding to an ABCC data type.</typeparam>
    public class ApplicationDataInstance<T> : LocalInstance, IApplicationDataInstance
    {
        /// <summary>
        /// ValidateValue returns whatever ErrorCode the args carry after all handlers have run;
        /// null means the value is accepted.
        /// </summary>
        public event EventHandler<ApplicationDataValidationEventArgs<T>> ValueValidationRequested;
        public event EventHandler<ApplicationDataChangedEventArgs<T>> ValueChanged;
        public event EventHandler<ApplicationDataReadEventArgs<T>> ValueRead;

        protected virtual void OnValueValidationRequested(ApplicationDataValidationEventArgs<T> e)
        {
            ValueValidationRequested?.Invoke(this, e);
        }

        protected virtual void OnValueChanged(ApplicationDataChangedEventArgs<T> e)
        {
            var copy = ValueChanged;
            copy?.Invoke(this, e);
        }

        protected virtual void OnValueRead(ApplicationDataReadEventArgs<T> e)
        {
            var copy = ValueRead;
            copy?.Invoke(this, e);
        }

        /// <summary>
        /// Every value access in this class, including rendering in GetValue and reading the
        /// current value in ValidateValue, goes through this indexer, so each of those also raises
        /// ValueRead.
        /// </summary>
        public T this[int index]
        {
            get
            {
                if (index < 0 || index >= NumberOfElements)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                OnValueRead(new ApplicationDataReadEventArgs<T>(values[index], index));
                return values[index];
            }
            set
            {
                if (index < 0 || index >= NumberOfElements)
                {
                    throw new ArgumentOutOfRangeException("index");
                }
                // ValueChanged fires only when object.Equals reports a difference, so writing the
                // same value again raises no event; object.Equals also copes with null on either
                // side.
                if (!object.Equals(values[index], value))
                {
                    T oldValue = values[index];
                    values[index] = value;
                    OnValueChanged(new ApplicationDataChangedEventArgs<T>(value, oldValue, index));
                }
            }
        }

        public string Name
        {
            get { return name; }
        }

        public DataType DataType
        {
            get { return dataType; }
        }

        public byte NumberOfElements
        {
            // The array length comes from a byte element count, so this cast cannot truncate.
            get { return (byte)values.Length; }
        }

        public T MaxValue
        {
            get { return maxValue; }
        }

        public T MinValue
        {
            get { return minValue; }
        }

        public T DefaultValue
        {
            get { return defaultValue; }
        }

        /// <summary>
        /// Build hands the builder itself to the private constructor, which copies each setting
        /// into readonly fields, so changing the builder afterwards does not affect instances
        /// already built.
        /// </summary>
        public class Builder
        {
            private ushort id;
            private string name;
            private DataType dataType;
            private byte numberOfElements;
            private T maxValue;
            private T minValue;
            private T defaultValue;
            private Func<IReadOnlyList<byte>, bool, T> parseFunction;
            private Action<IList<byte>, T, bool> renderFunction;
            private bool isWriteProcessDataMappable;
            private bool isReadProcessDataMappable;
            private bool isNvsParameter;

            public ushort GetId()
            {
                return id;
            }

            public Builder SetId(ushort id)
            {
                // Since the ID is unsigned, this rejects exactly 0.
                if (id < 1)
                {
                    throw new ArgumentException("ID 0 is reserved for the static instance, i.e. the ABCC object itself, and cannot be used by ADI:s.");
                }
                this.id = id;
                return this;
            }

            public string GetName()
            {
                return name;
            }

            public Builder SetName(string name)
            {
                this.name = name;
                return this;
            }

            public DataType GetDataType()
            {
                return dataType;
            }

            public Builder SetDataType(DataType dataType)
            {
                this.dataType = dataType;
                return this;
            }

            public byte GetNumberOfElements()
            {
                return numberOfElements;
            }

            public Builder SetNumberOfElements(byte numberOfElements)
            {
                this.numberOfElements = numberOfElements;
                return this;
            }

            public T GetMaxValue()
            {
                return maxValue;
            }

            public Builder SetMaxValue(T maxValue)
            {
                this.maxValue = maxValue;
                return this;
            }

            public T GetMinValue()
            {
                return minValue;
            }

            public Builder SetMinValue(T minValue)
            {
                this.minValue = minValue;
                return this;
            }

            public T GetDefaultValue()
            {
                return defaultValue;
            }

            public Builder SetDefaultValue(T defaultValue)
            {
                this.defaultValue = defaultValue;
                return this;
            }

            public Func<IReadOnlyList<byte>, bool, T> GetProcessDataParser()
            {
                return parseFunction;
            }

            public bool IsReadProcessDataMappable()
            {
                return isReadProcessDataMappable;
            }

            /// <summary>
            /// A non-null parser is what grants set access: it adds the Values setter and validator
            /// and the SetAccess descriptor bit.
            /// </summary>
            public Builder SetProcessDataParser(Func<IReadOnlyList<byte>, bool, T> parseFunction, bool isReadProcessDataMappable)
            {
                this.parseFunction = parseFunction;
                this.isReadProcessDataMappable = isReadProcessDataMappable;
                return this;
            }

            public Action<IList<byte>, T, bool> GetProcessDataRenderer()
            {
                return renderFunction;
            }

            public bool IsWriteProcessDataMappable()
            {
                return isWriteProcessDataMappable;
            }

            /// <summary>
            /// A non-null renderer is what grants get access: it adds the Values getter, enables
            /// the max, min and default getters, and sets the GetAccess descriptor bit.
            /// </summary>
            public Builder SetProcessDataRenderer(Action<IList<byte>, T, bool> renderFunction, bool isWriteProcessDataMappable)
            {
                this.renderFunction = renderFunction;
                this.isWriteProcessDataMappable = isWriteProcessDataMappable;
                return this;
            }

            public bool IsNvsParameter()
            {
                return isNvsParameter;
            }

            public Builder SetNvsParameter(bool isNvsParameter)
            {
                this.isNvsParameter = isNvsParameter;
                return this;
            }

            public ApplicationDataInstance<T> Build()
            {
                return new ApplicationDataInstance<T>(this);
            }
        }

        private readonly DataType dataType;

        private readonly T defaultValue;

        private readonly T maxValue;

        private readonly T minValue;

        private readonly string name;

        private readonly T[] values;

        private readonly Func<IReadOnlyList<byte>, bool, T> parseFunction;

        private readonly Action<IList<byte>, T, bool> renderFunction;

        private readonly bool isWriteProcessDataMappable;

        private readonly bool isReadProcessDataMappable;

        private readonly bool isNvsParameter;

        private ApplicationDataInstance(Builder adi) : base(adi.GetId()) {
            // DataType is compared with null, so an unset data type fails here before any
            // attribute is registered.
            if (adi.GetDataType() == null)
            {
                throw new ArgumentNullException("Builder.DataType");
            }
            this.dataType = adi.GetDataType();
            this.defaultValue = adi.GetDefaultValue();
            this.maxValue = adi.GetMaxValue();
            this.minValue = adi.GetMinValue();
            this.name = adi.GetName();
            this.parseFunction = adi.GetProcessDataParser();
            this.renderFunction = adi.GetProcessDataRenderer();
            this.isWriteProcessDataMappable = adi.IsWriteProcessDataMappable();
            this.isReadProcessDataMappable = adi.IsReadProcessDataMappable();
            this.isNvsParameter = adi.IsNvsParameter();
            // An element count of 0 gives an empty array, and the loops in GetValues, SetValues
            // and ValidateValue then do nothing.
            this.values = new T[adi.GetNumberOfElements()];
            for (var i = 0; i < values.Length; i++)
            {
                values[i] = adi.GetDefaultValue();
            }
            Register(new LocalAttribute.Builder().SetDataType(DataType.Char).SetGetter(GetName).SetId(Attribute.Name).Build());
            Register(new LocalAttribute.Builder().SetCount(1).SetDataType(DataType.UInt8).SetGetter(GetDataType).SetId(Attribute.DataType).Build());
            Register(new LocalAttribute.Builder().SetCount(1).SetDataType(DataType.UInt8).SetGetter(GetNumberOfElements).SetId(Attribute.NumberOfElements).Build());
            Register(new LocalAttribute.Builder().SetCount(1).SetDataType(DataType.UInt8).SetGetter(GetDescriptor).SetId(Attribute.Descriptor).Build());
            // The Values attribute spans one entry per element, and its getter, setter and
            // validator are attached only when the matching delegate exists, mirroring the access
            // bits GetDescriptor reports.
            var builder = new LocalAttribute.Builder().SetCount(adi.GetNumberOfElements()).SetDataType(adi.GetDataType());
            if (adi.GetProcessDataRenderer() != null) {
                builder.SetGetter(GetValue);
            }
            if (adi.GetProcessDataParser() != null) {
                builder.SetSetter(SetValue);
                builder.SetValueValidator(ValidateValue);
            }
            builder.SetId(Attribute.Values);
            Register(builder.Build());
            // These three attributes always get a getter, but each getter returns
            // AttributeNotGettable when there is no renderer.
            Register(new LocalAttribute.Builder().SetDataType(adi.GetDataType()).SetGetter(GetMaxValue).SetId(Attribute.MaxValue).Build());
            Register(new LocalAttribute.Builder().SetDataType(adi.GetDataType()).SetGetter(GetMinValue).SetId(Attribute.MinValue).Build());
            Register(new LocalAttribute.Builder().SetDataType(adi.GetDataType()).SetGetter(GetDefaultValue).SetId(Attribute.DefaultValue).Build());
            Register(LocalCommand.NewInstance((byte)ObjectSpecificCommands.GetAdiInfo, HandleGetAdiInfo));
        }

        private ErrorCode? GetName(IList<byte> output, int index)
        {
            // A null name is written as an empty string instead of failing.
            Converter.GetBytes(output, name ?? string.Empty);
            return null;
        }

        private ErrorCode? GetDataType(IList<byte> output, int index)
        {
            output[0] = (byte)dataType;
            return null;
        }

        private ErrorCode? GetNumberOfElements(IList<byte> output, int index)
        {
            output[0] = (byte)values.Length;
            return null;
        }

        /// <summary>
        /// Builds the descriptor byte from the delegates and flags; for example, with a renderer, a
        /// parser and read mapping allowed, the byte is 1 | 2 | 16 = 19.
        /// </summary>
        private ErrorCode? GetDescriptor(IList<byte> output, int index)
        {
            Descriptors desc = Descriptors.None;
            
            if (renderFunction != null)
            {
                desc |= Descriptors.GetAccess;
            }

            if (parseFunction != null)
            {
                desc |= Descriptors.SetAccess;
            }

            if (isReadProcessDataMappable)
            {
                desc |= Descriptors.ReadProcessDataMappingAllowed;
            }
            
            if (isWriteProcessDataMappable)
            {
                desc |= Descriptors.WriteProcessDataMappingAllowed;
            }

            if (isNvsParameter)
            {
                desc |= Descriptors.NvsParameter;
            }

            output[0] = (byte)desc;
            return null;
        }

        /// <see cref="IApplicationDataInstance.GetValues(IList{byte}, bool)" />
        public ErrorCode GetValues(IList<byte> output, bool toBigEndian)
        {
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            // Element i is rendered into a slice of the output starting at Size * i, so with Size
            // 2 and three elements the slices start at 0, 2 and 4.
            ErrorCode multipleErrorCode = null;
            for (var index = 0; index < values.Length; index++)
            {
                // Every element is attempted; a null result leaves the previous error in place, so
                // the last non-null error is returned even if later elements succeed.
                multipleErrorCode = GetValue(new ListSegment<byte>(output, dataType.Size * index, dataType.Size), index, toBigEndian) ?? multipleErrorCode;
            }

            return multipleErrorCode;
        }

        /// <summary>
        /// This two-argument overload matches the getter shape the attribute builder takes and
        /// always renders little-endian.
        /// </summary>
        private ErrorCode GetValue(IList<byte> output, int index)
        {
            return GetValue(output, index, false);
        }

        private ErrorCode GetValue(IList<byte> output, int index, bool toBigEndian)
        {
            if (renderFunction == null)
            {
                return ErrorCode.AttributeNotGettable;
            }
            // The indexer is read inside the try, so an index out of range is also reported as
            // OutOfRange rather than thrown.
            try
            {
                renderFunction.Invoke(output, this[index], toBigEndian);
            }
            catch (InvalidOperationException)
            {
                return ErrorCode.InvalidState;
            }
            catch(IndexOutOfRangeException)
            {
                return ErrorCode.InvalidCmdExt1;
            }
            catch (ArgumentOutOfRangeException)
            {
                return ErrorCode.OutOfRange;
            }
            catch (Exception)
            {
                return ErrorCode.ObjectSpecificError;
            }

            return null;
        }

        public void SetValues(IReadOnlyList<byte> input, bool isBigEndian)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            // Elements are parsed and assigned one at a time, each raising its own ValueChanged;
            // an exception from the parser propagates, and elements assigned before it keep their
            // new values.
            for (var i = 0; i < values.Length; i++)
            {
                SetValue(new ReadOnlyListSegment<byte>(input, dataType.Size * i, dataType.Size), i, isBigEndian);
            }
        }

        /// <summary>
        /// This two-argument overload matches the setter shape the attribute builder takes and
        /// always parses little-endian.
        /// </summary>
        private void SetValue(IReadOnlyList<byte> input, int index)
        {
            SetValue(input, index, false);
        }

        private void SetValue(IReadOnlyList<byte> input, int index, bool isBigEndian)
        {
            if (parseFunction == null)
            {
                throw new InvalidOperationException($"ADI {Id} does not support 'set'.");
            }
            T value = parseFunction.Invoke(input, isBigEndian);
            this[index] = value;
        }

        /// <summary>
        /// Validate the value as in ADI attribute ValueValidator.
        /// Will raise an event ValueValidationRequested.
        /// </summary>
        /// <param name="input">The data to validate.</param>
        /// <param name="isBigEndian">True if the input is big endian.</param>
        /// <returns>The result as a Abcc error code, for example an APP_WARN_OUT_OF_RANGE if outside allowed value.
        /// A null value indicates approved value.</returns>
        public ErrorCode ValidateValue(IReadOnlyList<byte> input, bool isBigEndian)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }
            ErrorCode multipleErrorCode = null;
            // Unlike GetValues, this stops at the first element that returns a non-null error, so
            // later elements are never parsed or offered to handlers.
            for (var index = 0; index < values.Length && multipleErrorCode == null; index++)
            {
                multipleErrorCode = ValidateValue(new ReadOnlyListSegment<byte>(input, dataType.Size * index, dataType.Size), index, isBigEndian);
            }

            return multipleErrorCode;
        }

        private ErrorCode ValidateValue(IReadOnlyList<byte> input, int index, bool isBigEndian)
        {
            // The args carry the parsed candidate, the current element read through the indexer,
            // and the index. This method is registered as the Values validator only when a parser
            // exists.
            var evt = new ApplicationDataValidationEventArgs<T>(parseFunction.Invoke(input, isBigEndian), this[index], index);
            OnValueValidationRequested(evt);
            return evt.ErrorCode;
        }

        private ErrorCode? GetMaxValue(IList<byte> output, int index)
        {
            if (renderFunction == null)
            {
                return ErrorCode.AttributeNotGettable;
            }
            // The max, min and default values are always rendered little-endian.
            renderFunction.Invoke(output, maxValue, false);
            return null;
        }

        private ErrorCode? GetMinValue(IList<byte> output, int index)
        {
            if (renderFunction == null)
            {
                return ErrorCode.AttributeNotGettable;
            }
            renderFunction.Invoke(output, minValue, false);
            return null;
        }
        
        private ErrorCode? GetDefaultValue(IList<byte> output, int index)
        {
            if (renderFunction == null)
            {
                return ErrorCode.AttributeNotGettable;
            }
            renderFunction.Invoke(output, defaultValue, false);
            return null;
        }

        protected Message HandleGetAdiInfo(Message command)
        {
            if (command == null)
            {
                throw new ArgumentNullException("command");
            }

            // The response is three bytes: the data type, the element count, and the descriptor
            // byte, which GetDescriptor writes through a one-byte window at offset 2.
            IList<byte> data = new byte[3];
            data[0] = (byte)dataType;
            data[1] = NumberOfElements;
            GetDescriptor(new ListSegment<byte>(data, 2, 1), 0);
            return command.NewResponse(data);
        }

        /// <summary>
        /// IDs 1 to 8 of the attributes registered in the constructor; unlike the conversion in
        /// Anybus, this one has no null check.
        /// </summary>
        private class Attribute
        {
            public static readonly Attribute Name = new Attribute(1);
            public static readonly Attribute DataType = new Attribute(2);
            public static readonly Attribute NumberOfElements = new Attribute(3);
            public static readonly Attribute Descriptor = new Attribute(4);
            public static readonly Attribute Values = new Attribute(5);
            public static readonly Attribute MaxValue = new Attribute(6);
            public static readonly Attribute MinValue = new Attribute(7);
            public static readonly Attribute DefaultValue = new Attribute(8);
            private readonly byte id;

            private Attribute(byte id)
            {
                this.id = id;
            }

            public static implicit operator byte(Attribute attr)
            {
                return attr.id;
            }
        }

        private enum ObjectSpecificCommands : byte {
            GetAdiInfo = 18
        }

        [Flags]
        enum Descriptors
        {
            None = 0,
            GetAccess = 1 << 0,
            SetAccess = 1 << 1,
            WriteProcessDataMappingAllowed = 1 << 3,
            ReadProcessDataMappingAllowed = 1 << 4,
            NvsParameter = 1 << 5,
        }

        protected override bool IsVirtualAttribute(LocalAttribute localAttribute)
        {
            // Returns true for every attribute that has a getter except Values (ID 5). Values and
            // any attribute without a getter return false.
            return localAttribute.IsGettable && localAttribute.Id != (byte)Attribute.Values;
        }
    }
}
