/*
 * Log writer that can drop messages by caller namespace and formats each line with or without a
 * namespace column. When built with namespace logging and a BlackList set, each Write looks up the
 * namespace two stack frames above itself and returns without writing if that namespace is listed;
 * otherwise it defers to the base writer. CreateStandardOutputString chooses the layout.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using Eldatix.Mitedor.Common.Logging;

namespace Eldatix.Mitedor.BrameNia.Tooling.SilentTools.BlazorApp.Data;

public class MyLogWriter : LogWriter
{
	/// <summary>
	/// Namespaces to suppress; null turns filtering off.
	/// </summary>
	public List<string> BlackList;

	private readonly bool _isLoggingCallingNamespace;

	public MyLogWriter(LogLevel logLevel, bool isLoggingCallingNamespace = false)
		: base(logLevel, isLoggingCallingNamespace)
	{
		_isLoggingCallingNamespace = isLoggingCallingNamespace;
	}

	protected override void WriteRaw(string text)
	{
	}

	public override void Write(LogLevel logLevel, string text)
	{
		if (_isLoggingCallingNamespace && BlackList != null)
		{
			// Frame 0 is this method, so frame 2 is two calls above it. Any missing frame, method
			// or type gives null, which only matches a null entry in the list.
			string @namespace = new StackTrace().GetFrame(2)?.GetMethod()?.ReflectedType?.Namespace;
			if (BlackList.Contains(@namespace))
			{
				return;
			}
		}
		base.Write(logLevel, text);
	}

	public override void Write(LogLevel logLevel, string text, params object[] parameters)
	{
		if (_isLoggingCallingNamespace && BlackList != null)
		{
			string @namespace = new StackTrace().GetFrame(2)?.GetMethod()?.ReflectedType?.Namespace;
			if (BlackList.Contains(@namespace))
			{
				return;
			}
		}
		base.Write(logLevel, text, parameters);
	}

	protected override string CreateStandardOutputString(LogLevel logLevel, string text)
	{
		if (_isLoggingCallingNamespace)
		{
			// Reads the namespace four frames above this method.
			string callingNamespace = new StackTrace().GetFrame(4).GetMethod().ReflectedType.Namespace;
			if (callingNamespace.Length > 24)
			{
				// Keeps the last 22 characters behind "..": a 30-character namespace becomes ".."
				// plus characters 8 to 29, 24 in all, which fits the 24-wide column.
				callingNamespace = (string.Format(new StringBuilder().Insert(0, "..").Append(callingNamespace.Substring(callingNamespace.Length - 22, callingNamespace.Length - (callingNamespace.Length - 22))).ToString(), Array.Empty<object>()) ?? "");
			}
			// The format gives time, numeric level, thread id padded to 2, namespace left-aligned
			// in 24 characters, then the text.
			return string.Format("{0} L{1} ({2,2}) | {3,-24} | {4}", DateTime.Now.ToString("HH:mm:ss.fff"), (int)logLevel, Environment.CurrentManagedThreadId, callingNamespace, text);
		}
		return string.Format("{0} - {1,-10} ({2,2}): {3}", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), logLevel, Environment.CurrentManagedThreadId, text);
	}
}
