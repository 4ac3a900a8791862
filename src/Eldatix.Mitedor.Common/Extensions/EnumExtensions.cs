using System;
using System.ComponentModel;

namespace Eldatix.Mitedor.Common.Extensions;

public static class EnumExtensions
{
    public static bool IsValidEnum(this Enum value)
    {
        if (value.HasFlagAttribute())
        {
            var left = Convert.ToUInt64(value);
            var enumValues = Enum.GetValues(value.GetType());
            var i = enumValues.Length - 1;
            var originalValue = left;
            var lastValue = 0UL;
            // Try to subtract the values to see if the end result is 0
            for (; i >= 0; i--)
            {
                lastValue = Convert.ToUInt64(enumValues.GetValue(i));
                // Exit if i == 0 and if the lastValue is 0 since there might be a 0 value.
                if (i == 0 && lastValue == 0)
                {
                    break;
                }
                if ((left & lastValue) == lastValue) // === Should match on any values
                {
                    left -= lastValue;
                    // Check if it's 0 already, if so get out before i == 0;
                    if (left == 0)
                    {
                        return true;
                    }
                }
            }

            // If left is 0 at this point, then it must be valid. 
            if (left != 0)
            {
                return false;
            }
            if (originalValue != 0 || lastValue == 0)
            {
                return true;
            }
            // In other words, if originalValue was positive then the Enum does have the value 0, but if the user
            // passes in 0 as an enum value that is both 0 and not 0, then we are in a gray area.
            // So returning false is the best I can do. It would be more accurate to return a MaybeEnumBool
            // instead of a bool but that is what it is. The caller can decide what is best for them.
            return false;
        }
        // This code is if the enum is not a bit flag
        return Enum.IsDefined(value.GetType(), value);
    }

    public static bool HasFlagAttribute(this Enum value)
    {
        return value.GetType().GetCustomAttributes(typeof(FlagsAttribute), false).Length != 0;
    }

    public static string GetDescription(this Enum value)
    {
        var type = value.GetType();
        var name = Enum.GetName(type, value);
        if (name != null)
        {
            var field = type.GetField(name);
            if (field != null)
            {
                // The following format is for "old style" C# enum types.
                if (Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) is DescriptionAttribute attribute)
                {
                    return attribute.Description;
                }
            }
        }
        return value.ToString();
    }
}
