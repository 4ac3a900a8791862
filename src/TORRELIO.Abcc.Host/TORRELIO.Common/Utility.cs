using System.Collections;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TORRELIO.Common;

public static class Utility
{
	/// <summary>
	/// Gets the description attribute of an enumeration value.
	/// If no description attribute is present, the enumeration name is returned instead.
	/// </summary>
	/// <param name="value">The enumeration value.</param>
	public static string GetEnumDescription(Enum value)
	{
		ArgumentNullException.ThrowIfNull(value);
		var fi = value.GetType().GetField(value.ToString());

		if (fi != null)
		{
			DescriptionAttribute[] attributes = (DescriptionAttribute[])fi.GetCustomAttributes(typeof(DescriptionAttribute), false);

			if (attributes.Length > 0)
				return attributes[0].Description;
		}

		return value.ToString();
	}

	/// <summary>
	/// Takes a description attribute value of an enumeration and tries to convert that to the type of the enumeration.
	/// If no description attribute is present, the enumeration name is checked instead.
	/// </summary>
	public static T GetEnumValueFromDescription<T>(string description)
	{
		if (typeof(T).IsEnum == false)
			throw new ArgumentException("The specified type " + typeof(T).Name + " is not an enumeration.");

		var fields = typeof(T).GetFields();

		foreach (var field in fields)
		{
			DescriptionAttribute da = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;

			if (da != null)
			{
				if (da.Description == description)
					return (T)field.GetValue(null);
			}
			else if (field.Name == description)
				return (T)field.GetValue(null);
		}

		throw new ArgumentException(String.Format("Found no {0} value matching '{1}'.", typeof(T).Name, description), "description");
	}

	/// <summary>
	/// Takes a description attribute value of an enumeration and tries to convert that to the type of the enumeration.
	/// If no description attribute is present, the enumeration name is checked instead.
	/// </summary>
	public static bool TryGetEnumValueFromDescription<T>(string description, out T value)
	{
		if (typeof(T).IsEnum == false)
			throw new ArgumentException("The specified type " + typeof(T).Name + " is not an enumeration.");

		var fields = typeof(T).GetFields();

		foreach (var field in fields)
		{
			DescriptionAttribute da = Attribute.GetCustomAttribute(field, typeof(DescriptionAttribute)) as DescriptionAttribute;

			if (da != null)
			{
				if (da.Description == description)
				{
					value = (T)field.GetValue(null);
					return true;
				}
			}
			else if (field.Name == description)
			{
				value = (T)field.GetValue(null);
				return true;
			}
		}

		value = default(T);
		return false;
	}

	[Obsolete("Use a direct cast instead unless Code Contracts is used.")]
	public static T ToEnum<T>(this byte value) where T : struct
	{
		return InternalToEnum<T>(value);
	}

	[Obsolete("Use a direct cast instead unless Code Contracts is used.")]
	public static T ToEnum<T>(this int value) where T : struct
	{
		return InternalToEnum<T>(value);
	}

	[Obsolete("Use a direct cast instead unless Code Contracts is used.")]
	public static T ToEnum<T>(this ushort value) where T : struct
	{
		return InternalToEnum<T>(value);
	}

	[Obsolete("Use a direct cast instead unless Code Contracts is used.")]
	public static T ToEnum<T>(this uint value) where T : struct
	{
		return InternalToEnum<T>(value);
	}

	private static T InternalToEnum<T>(object value) where T : struct
	{
		var ObjType = typeof(T);
		if (!ObjType.IsEnum)
			throw new InvalidOperationException("Expected an enumeration type, got type " + ObjType.Name + ".");

		return (T)Enum.ToObject(ObjType, value);
	}

	/// <summary>
	/// Returns the name of a property as a string.
	/// </summary>
	[Obsolete("Use the C# keyword nameof instead.")]
	public static string GetPropertyName<TPropertySource>(Expression<Func<TPropertySource, object>> expression)
	{
		ArgumentNullException.ThrowIfNull(expression);

		MemberExpression member = expression.Body as UnaryExpression != null
			? (expression.Body as UnaryExpression).Operand as MemberExpression
			: expression.Body as MemberExpression;

		if (member == null)
			throw new ArgumentException("You must pass a lambda of the form: 'n => n.PropertyName'.", "expression");

		return member.Member.Name;
	}

	/// <summary>
	/// Returns the name of a property as a string.
	/// </summary>
	[Obsolete("Use the C# keyword nameof instead.")]
	public static string GetPropertyName<T>(Expression<Func<T>> expression)
	{
		ArgumentNullException.ThrowIfNull(expression);

		if (expression.Body is not MemberExpression member)
			throw new ArgumentException("You must pass a lambda of the form: '() => Class.Property' or '() => object.Property'.", "expression");

		return member.Member.Name;
	}

	/// <summary>
	/// Formats a collection of bytes as a HEX dump with the bytes separated by spaces.
	/// </summary>
	public static string HexDump(IEnumerable<byte> bytesToDump)
	{
		ArgumentNullException.ThrowIfNull(bytesToDump);

		return Converter.ToHexString(bytesToDump, " ");
	}

	/// <summary>
	/// Allows counting distinct values in a sequence.
	/// </summary>
	/// <typeparam name="T">The type of sequence.</typeparam>
	/// <param name="values">The sequence of values that shall be counted.</param>
	/// <returns>Item1 of each Tuple is distinct value in the input sequence, and Item2 of each Tuple is the number of occurrences of that value.</returns>
	public static IEnumerable<Tuple<T, int>> CountDistinct<T>(IEnumerable<T> values)
	{
		ArgumentNullException.ThrowIfNull(values);

		return values.GroupBy(item => item)
			.Select(item => Tuple.Create(item.Key, item.Count()));
	}

	/// <summary>
	/// Tries to delete a file.
	/// </summary>
	/// <param name="path">The path of the file to delete.</param>
	/// <returns>Null if the delete operation was successful, otherwise the thrown exception.</returns>
	public static Exception TryDeleteFile(string path)
	{
		try
		{
			File.Delete(path);
			return null;
		}
		catch (Exception ex)
		{
			return ex;
		}
	}

	public static bool WaitOrBreakAll(Task[] tasks, int millisecondsTimeout, CancellationToken cancellationToken, WaitOrBreakOptions waitOrBreakOptions)
	{
		ArgumentNullException.ThrowIfNull(tasks);

		if (millisecondsTimeout < Timeout.Infinite)
		{
			throw new ArgumentOutOfRangeException("millisecondsTimeout");
		}

		var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

		var breakForFault = (waitOrBreakOptions & WaitOrBreakOptions.BreakForFault) == WaitOrBreakOptions.BreakForFault;
		var breakForCancellation = (waitOrBreakOptions & WaitOrBreakOptions.BreakForCancellation) == WaitOrBreakOptions.BreakForCancellation;

		for (var i = 0; i < tasks.Length; i++)
		{
			tasks[i].ContinueWith(item =>
			{
				if ((item.IsFaulted && breakForFault)
				    || (item.IsCanceled && breakForCancellation))
				{
					cancellationTokenSource.Cancel();
				}
			}, cancellationTokenSource.Token, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Current);
		}

		return Task.WaitAll(tasks, millisecondsTimeout, cancellationTokenSource.Token);
	}

	/// <summary>
	/// Creates a generic list type for the type specified.
	/// The type specified is the type for each list element.
	/// </summary>
	/// <remarks>Based on implementation at http://stackoverflow.com/questions/1084788/generic-list-type-using-reflection </remarks>
	public static IList CreateGenericListOfType(Type listElementType)
	{
		ArgumentNullException.ThrowIfNull(listElementType);

		var typeOfList = typeof(List<>);
		return (IList)Activator.CreateInstance(typeOfList.MakeGenericType(listElementType));
	}

	/// <summary>
	/// Formats a parameter set almost like it would have been formated by a browser when sending an HTTP GET request.
	/// It always starts with a question mark (?) and then the specified parameters are written with an ampersand (&amp;) as separator.
	/// Note that the query string does not contain any kind of fragment identifier i.e. no hash (#) in front.
	/// </summary>
	/// <typeparam name="T">Type of the value.</typeparam>
	/// <param name="parameters">The query parameters.</param>
	/// <returns>String containing the formatted query parameters.</returns>
	public static string AsHttpGetQueryString<T>(this IEnumerable<KeyValuePair<string, T>> parameters)
	{
		ArgumentNullException.ThrowIfNull(parameters);

		var builder = new StringBuilder();

		foreach (var item in parameters.Where(item => item.Value != null))
		{
			builder.AppendFormat(CultureInfo.InvariantCulture, "&{0}={1}", System.Net.WebUtility.UrlEncode(item.Key), System.Net.WebUtility.UrlEncode(item.Value.ToString()));
		}

		if (builder.Length > 0)
			builder[0] = '?';

		return builder.ToString();
	}
}

[Flags]
public enum WaitOrBreakOptions
{
	BreakForNone = 0,
	BreakForFault = 1,
	BreakForCancellation = 2
}
