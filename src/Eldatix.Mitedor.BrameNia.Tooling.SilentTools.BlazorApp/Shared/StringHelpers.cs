/*
 * Builds localized message text. The message key is looked up through the localizer, and any
 * string arguments are localized too, while wrapped dates, numbers and time spans are formatted
 * before being passed into the message.
 */
using Eldatix.Mitedor.Common.Localization;
using Eldatix.Mitedor.BrameNia.ClientBackend.Notifications;
using System;
using System.Globalization;
using System.Linq;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Shared;

/// <summary>
/// Methods for types which are no event arguments.
/// </summary>
public static class StringHelpers
{
    public static string GetMessageText(ILocalizer r, string message, params object[] arguments)
    {
        // Passing a null culture makes the formatted arguments use the current culture.
        return GetMessageText(r, null, message, arguments);
    }

    public static string GetMessageText(ILocalizer r, CultureInfo cultureInfo, string message, params object[] arguments)
    {
        // A null or empty argument array returns the plain localized text without formatting it
        // with arguments.
        if (arguments == null || arguments.Length == 0)
        {
            return r[message].Value;
        }

        var translatedArguments = arguments.Select(arg =>
        {
            if (arg is string stringArg)
            {
                // Each string argument is treated as a key and replaced by its own localized
                // value.
                return (object)r[stringArg].Value;
            }

            if (arg is OutputWithFormat outputWithFormat)
            {
                switch (outputWithFormat.OutputObject)
                {
                    case DateTime dateTime:
                        return cultureInfo != null ? dateTime.ToString(outputWithFormat.Format, cultureInfo) : dateTime.ToString(outputWithFormat.Format);

                    case double doubleValue:
                        return cultureInfo != null ? doubleValue.ToString(outputWithFormat.Format, cultureInfo) : doubleValue.ToString(outputWithFormat.Format);

                    case float floatValue:
                        return cultureInfo != null ? floatValue.ToString(outputWithFormat.Format, cultureInfo) : floatValue.ToString(outputWithFormat.Format);

                    case TimeSpan timeSpan:
                        return cultureInfo != null ? timeSpan.ToString(outputWithFormat.Format, cultureInfo) : timeSpan.ToString(outputWithFormat.Format);
                }
            }

            // Other values pass through unchanged, and so do OutputWithFormat objects whose
            // OutputObject is not one of the four handled types.
            return arg;
        }).ToArray();

        return (string)r[message, translatedArguments];
    }

}
