using System;
using TORRELIO.Common.Abcc;

namespace TORRELIO.AnybusNetBridge
{
    /// <summary>
    /// One parameter of a message: its .NET type and the number of values
    /// (for a string or char parameter, the number of bytes).
    /// </summary>
    public class TypeAndCount
    {
        public Type ParameterType { get; private set; }

        public int ParameterCount { get; private set; }

        /// <exception cref="ArgumentException">The type is not a supported fieldbus type, or the count is less than 1.</exception>
        public TypeAndCount(Type parameterType, int parameterCount = 1)
        {
            if (parameterType == null)
            {
                throw new ArgumentNullException(nameof(parameterType));
            }

            if (!DataTypeConverter.IsSupportedType(parameterType))
            {
                throw new ArgumentException($"The type {parameterType} is not supported on the fieldbus.", nameof(parameterType));
            }

            if (parameterCount < 1)
            {
                throw new ArgumentException("A parameter has at least one value.", nameof(parameterCount));
            }

            ParameterType = parameterType;
            ParameterCount = parameterCount;
        }
    }
}
