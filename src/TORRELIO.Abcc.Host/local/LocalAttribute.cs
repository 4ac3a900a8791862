using System;
using System.Collections.Generic;
using TORRELIO.Abcc.Host.enums;
using TORRELIO.Common;

namespace TORRELIO.Abcc.Host.local
{
    public class LocalAttribute
    {
        private readonly Func<bool> isGettableFunction;
        private readonly Func<bool> isSettableFunction;

        #region Static helper functions



        /// <summary>
        /// Creates an optimized string valued attribute with a getter that lazily retrieves the data and allow no runtime modification
        /// of the attribute.
        /// </summary>
        /// <param name="id">The attribute id.</param>
        /// <param name="getter">The attribute getter, which is called in the context of lazily retrieving the value of the attribute, and once per retrieval.</param>
        /// <returns>An ADI attribute.</returns>
        public static LocalAttribute CreateOptionalGetOnlyStringAttribute(byte id, Func<string> getter)
        {
            var getValue = new Lazy<string>(getter);
            var builder = new Builder()
                .SetId(id)
                .SetDataType(DataType.Char)
                .SetGetter((output, index) =>
                {
                    Converter.GetBytes(output, getValue.Value);
                    return null;
                })
                .SetIsGettable(() => getValue.Value != null);

            return builder.Build();
        }

        /// <summary>
        /// Creates an optimized bool valued attribute with a getter that lazily retrieves the data and allow no runtime modification
        /// of the attribute.
        /// </summary>
        /// <param name="id">The attribute id.</param>
        /// <param name="getter">The attribute getter, which is called in the context of lazily retrieving the value of the attribute, and once per retrieval.</param>
        /// <returns>An ADI attribute.</returns>
        public static LocalAttribute CreateOptionalGetOnlyBoolAttribute(byte id, Func<bool?> getter)
        {
            var getValue = new Lazy<bool?>(getter);
            var builder = new Builder()
                .SetId(id)
                .SetDataType(DataType.Bool)
                .SetGetter((output, index) =>
                {
                    Converter.GetBytes(output, getValue.Value.Value);
                    return null;
                })
                .SetIsGettable(() => getValue.Value.HasValue);

            return builder.Build();
        }

        /// <summary>
        /// Creates an optimized byte valued (UInt8) attribute with a getter that lazily retrieves the data and allow no runtime modification
        /// of the attribute.
        /// </summary>
        /// <param name="id">The attribute id.</param>
        /// <param name="getter">The attribute getter, which is called in the context of lazily retrieving the value of the attribute, and once per retrieval.</param>
        /// <returns>An ADI attribute.</returns>
        public static LocalAttribute CreateOptionalGetOnlyByteAttribute(byte id, Func<byte?> getter)
        {
            var getValue = new Lazy<byte?>(getter);
            var builder = new Builder()
                .SetId(id)
                .SetDataType(DataType.UInt8)
                .SetGetter((output, index) =>
                {
                    Converter.GetBytes(output, getValue.Value.Value);
                    return null;
                })
                .SetIsGettable(() => getValue.Value.HasValue);

            return builder.Build();
        }

        /// <summary>
        /// Creates an optimized byte (UInt8) array valued with a getter that lazily retrieves the data and allow no runtime modification
        /// of the attribute.
        /// </summary>
        /// <param name="id">The attribute id.</param>
        /// <param name="arrayLength">The length of the byte array.</param>
        /// <param name="getter">The attribute getter, which is called in the context of lazily retrieving the value of the attribute, and once per retrieval.</param>
        /// <returns>An ADI attribute.</returns>
        public static LocalAttribute CreateOptionalGetOnlyByteArrayAttribute(byte id, byte arrayLength, Func<IReadOnlyList<byte>> getter)
        {
            var getValue = new Lazy<IReadOnlyList<byte>>(getter);
            var builder = new Builder()
                .SetId(id)
                .SetDataType(DataType.UInt8)
                .SetCount(arrayLength)
                .SetGetter((output, index) =>
                {
                        Converter.GetBytes(output, getValue.Value[index]);
                        return null;
                    })
                .SetIsGettable(() => getValue.Value != null);
            
            return builder.Build();
        }

        /// <summary>
        /// Creates an optimized UInt16 valued attribute with a getter that lazily retrieves the data and allow no runtime modification
        /// of the attribute.
        /// </summary>
        /// <param name="id">The attribute id.</param>
        /// <param name="getter">The attribute getter, which is called in the context of lazily retrieving the value of the attribute, and once per retrieval.</param>
        /// <returns>An ADI attribute.</returns>
        public static LocalAttribute CreateOptionalGetOnlyUInt16Attribute(byte id, Func<ushort?> getter)
        {
            var getValue = new Lazy<ushort?>(getter);
            var builder = new Builder()
                .SetId(id)
                .SetDataType(DataType.UInt16)
                .SetGetter((output, index) =>
                {
                    Converter.GetBytes(output, getValue.Value.Value, false);
                    return null;
                })
                .SetIsGettable(() => getValue.Value.HasValue);

            return builder.Build();
        }

        /// <summary>
        /// Creates an optimized UInt32 valued attribute with a getter that lazily retrieves the data and allow no runtime modification
        /// of the attribute.
        /// </summary>
        /// <param name="id">The attribute id.</param>
        /// <param name="getter">The attribute getter, which is called in the context of lazily retrieving the value of the attribute, and once per retrieval.</param>
        /// <returns>An ADI attribute.</returns>
        public static LocalAttribute CreateOptionalGetOnlyUInt32Attribute(byte id, Func<uint?> getter)
        {
            var getValue = new Lazy<uint?>(getter);
            var builder = new Builder()
                .SetId(id)
                .SetDataType(DataType.UInt32)
                .SetGetter((output, index) =>
                {
                    Converter.GetBytes(output, getValue.Value.Value, false);
                    return null;
                })
                .SetIsGettable(() => getValue.Value.HasValue);

            return builder.Build();
        }



        #endregion
        #region Builder class

        /// <summary>
        /// Builder class for creating attribute objects.
        /// Please see the class documentation <see cref="LocalAttribute"/> for usage details.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Default constructor initializing virtual functions to defaults.
            /// </summary>
            public Builder()
            {
                isGettableFunction = () => getFunction != null;
                isSettableFunction = () => setFunction != null;
                valueValidationFunction = (input, offset, isBigEndian) => null;
            }

            private DataType dataType;
            private byte id;
            private byte count = 1;
            private Func<IList<byte>, int, ErrorCode> getFunction;
            private Action<IReadOnlyList<byte>, int> setFunction;
            private Func<bool> isGettableFunction;
            private Func<bool> isSettableFunction;
            private Func<IReadOnlyList<byte>, int, bool, ErrorCode> valueValidationFunction;

            public byte GetId() => id;

            public Builder SetId(byte id)
            {
                this.id = id;
                return this;
            }

            public DataType GetDataType() => dataType;

            public Builder SetDataType(DataType dataType)
            {
                this.dataType = dataType;
                return this;
            }

            public byte GetCount() => count;

            public Builder SetCount(byte count)
            {
                this.count = count;
                return this;
            }

            /// <summary>
            /// Gets the <see cref="getFunction"/> function that lazily performs get a attribute value.
            /// </summary>
            /// <returns>The function lazily returning data.</returns>
            public Func<IList<byte>, int, ErrorCode> GetGetter() => getFunction;

            /// <summary>
            /// Sets the <see cref="getFunction">getter function</see>, to lazily return data. Use this to create a get-only (or a
            /// dynamic get capable) attribute.
            /// </summary>
            /// <param name="getFunction">The function to be called when data is requested. You may optionally return 
            /// an ErrorCode error code as the result to indicate why data retrival failed.</param>
            public Builder SetGetter(
                Func<IList<byte>, int, ErrorCode> getFunction)
            {
                this.getFunction = getFunction;
                return this;
            }

            /// <summary>
            /// Gets the <see cref="setFunction"/> function that lazily performs set a attribute value.
            /// </summary>
            /// <returns>The function lazily returning data.</returns>
            public Action<IReadOnlyList<byte>, int> GetSetter() => setFunction;

            /// <summary>
            /// Sets the <see cref="setFunction">setter function</see>, to lazily return data. Use this to create a set-only (or a
            /// dynamic get capable) attribute.
            /// </summary>
            /// <param name="setFunction">The function to be called when data is set. The function does not return anything, since even if there is an error when 
            /// setting a value, there is nothing useful the adapter or other components can do, hence the design decision to not allow the application to return
            /// an error. However, you may optionally throw an <see cref="AdiException"/> exception with an appropriate error code.</param>
            public Builder SetSetter(Action<IReadOnlyList<byte>, int> setFunction)
            {
                this.setFunction = setFunction;
                return this;
            }

            /// <summary>
            /// Gets the <see cref="isGettableFunction"/> function that returns <c>true</c> if data may be fetched using a get call, or <c>false</c> if the data cannot be retrived 
            /// at the moment.
            /// </summary>
            /// <returns>The function determining whether this instance's data is gettable.</returns>
            public Func<bool> GetIsGettable() => isGettableFunction;

            /// <summary>
            /// Sets the <see cref="isGettableFunction"/>, that returns <c>true</c> if data may be fetched using a get call, or <c>false</c> if the data cannot be retrived 
            /// at the moment. 
            /// </summary>
            /// <param name="isGettableFunction">The function that returns <c>true</c> if the remote Host sends a get-attribute command, the application should return the data of this attribute, if possible.</param>
            /// <exception cref="ArgumentNullException">Thrown if the parameter <paramref name="isGettableFunction"/> is <c>null</c>.</exception>
            public Builder SetIsGettable(Func<bool> isGettableFunction)
            {
                if (isGettableFunction == null)
                    throw new ArgumentNullException(nameof(isGettableFunction));
                this.isGettableFunction = isGettableFunction;
                return this;
            }

            public Func<bool> GetIsSettable() => isSettableFunction;

            /// <summary>
            /// Sets the <see cref="isSettableFunction"/> that returns <c>true</c> if data may be set using a set call, or <c>false</c> if the data cannot be modified 
            /// at the moment.
            /// </summary>
            /// <exception cref="ArgumentNullException">Thrown if the parameter <paramref name="isSettableFunction"/> is <c>null</c>.</exception>
            public Builder SetIsSettable(Func<bool> isSettableFunction)
            {
                if (isSettableFunction == null)
                    throw new ArgumentNullException(nameof(isSettableFunction));
                this.isSettableFunction = isSettableFunction;
                return this;
            }

            /// <summary>
            /// Gets the getter that is called at the time when the attribute is being set by a remote Host. The function shall check whether the data is valid as per the 
            /// data type of the attribute. May perform optional validation besides this, such as to validate such that only writing within certain value ranges are allowed. etc.
            /// </summary>
            /// <returns>The function, that is called to validate incoming data.</returns>
            public Func<IReadOnlyList<byte>, int, bool, ErrorCode> GetValueValidator() => valueValidationFunction;

            /// <summary>
            /// Sets the <see cref="valueValidationFunction"/>, which is called at the time when the attribute is being set by a remote Host.
            /// The function shall check whether the incoming data is valid as per the data type of the attribute, 
            /// and may perform optional validation besides this, such as to validate such that only specific values within certain value ranges are allowed.
            /// </summary>
            /// <param name="valueValidationFunction">The function that checks the incoming data.
            /// May return error code as per this table:
            /// | Data type | Error | When |
            /// | --------- |:----- |:---- | 
            /// | Char      |       | there is no possible error |
            /// | Bool      | <see cref="ErrorCode.InvalidAttributeValue" /> | If the value of the (unsigned) byte below the requested index is larger than 1 |
            /// | UintXX    | <see cref="ErrorCode.InvalidAttributeValue"/> | <see cref="InvalidAttributeValueException">InvalidAttributeValueException</see> may be thrown if the value of the underlying object is not valid according to the object model |
            /// | UintXX    | <see cref="ErrorCode.InvalidParameterValue"/> | <see cref="InvalidParameterValueException">InvalidParameterValueException</see> may be thrown if the value of any of the requested elments isn't correct (eg. when using sequences e.g. Stream input attribute for the DeviceNet or EtherNet/IP adapters). | 
            /// |           | <see cref="ErrorCode.InvalidParameterCount"/> | <see cref="InvalidParameterCountException">InvalidParameterCountException</see> may be thrown if the number of requested elements isn't correct (eg. when using sequenes e.g. Stream input attribute for the DeviceNet or EtherNet/IP adapters). | 
            /// |           | <see cref="ErrorCode.NotSetable"/> | <see cref="NotSetable">NotSetable</see> may be thrown if the value cannot be set at this moment (for any reason besides those already covered by the above available exception) |
            /// </param>
            /// <exception cref="ArgumentNullException">Thrown if the parameter <paramref name="valueValidationFunction"/> is <c>null</c>.</exception>
            public Builder SetValueValidator(Func<IReadOnlyList<byte>, int, bool, ErrorCode> valueValidationFunction)
            {
                if (valueValidationFunction == null)
                    throw new ArgumentNullException(nameof(valueValidationFunction));
                this.valueValidationFunction = valueValidationFunction;
                return this;
            }

            public LocalAttribute Build() => new LocalAttribute(this);
        }



        #endregion
        #region Private Constructor

        /// <summary>
        /// Creates the LocalAttribute with the given options from the builder object.
        /// </summary>
        /// <param name="builder">The builder instance to create the attribute from.</param>
        /// <exception cref="ArgumentNullException">Thrown if the parameter <paramref name="builder"/> is <c>null</c>.</exception>
        private LocalAttribute(Builder builder)
        {
            if (builder == null)
                throw new ArgumentNullException(nameof(builder));
            if (builder.GetCount() <= 0)
                throw new ArgumentException(@"The element count must be larger than zero.");
            if (builder.GetDataType() is null)
                throw new ArgumentException(@"The data type of the attribute must be specified.");
            if (builder.GetDataType() == DataType.Char && builder.GetCount() != 1)
                throw new ArgumentException(@"Strings may only have one attribute element.");


            isSettableFunction = builder.GetIsSettable();
            isGettableFunction = builder.GetIsGettable();
            Id = builder.GetId();
            DataType = builder.GetDataType();
            Count = builder.GetCount();
            GetFunction = builder.GetGetter();
            SetFunction = builder.GetSetter();
            ValueValidationFunction = builder.GetValueValidator();
        }



        #endregion
        #region Public properties

        /// <summary>
        ///   <para>Attribute number.</para>
        /// </summary>
        public byte Id { get; }

        /// <summary>
        ///   <para>Number of instances of the datatype for the attribute.</para>
        /// </summary>
        public int Count { get; }

        /// <summary>
        ///   <para>The attribute datatype.</para>
        /// </summary>
        public DataType DataType { get; }

        public bool IsGettable => isGettableFunction();

        public bool IsSettable => isSettableFunction();

        public bool IsImplemented => IsGettable || IsSettable;

        public Func<IList<byte>, int, ErrorCode> GetFunction { get; }

        public Action<IReadOnlyList<byte>, int> SetFunction { get; }

        public Func<IReadOnlyList<byte>, int, bool, ErrorCode> ValueValidationFunction { get; }



        #endregion
    }
}
