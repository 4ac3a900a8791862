using System.Net.Sockets;

namespace TORRELIO.Common;

public static class ExtensionMethods
{
	/// <summary>
	/// Replaces the format items of a string, as <see cref="string.Format(string, object[])"/> does.
	/// </summary>
	public static string Format(this string format, params object[] args)
	{
		return string.Format(format, args);
	}

	/// <summary>
	/// Observes the task so that its cancellation does not go unobserved; any other fault is left to surface.
	/// </summary>
	public static Task IgnoreCancellationException(this Task task)
	{
		return task.IgnoreExceptionsOfTypes(typeof(OperationCanceledException));
	}

	/// <summary>
	/// Returns a task that completes when <paramref name="task"/> does and swallows its exceptions of the given types
	/// (or types derived from them); other exceptions are passed on.
	/// </summary>
	public static async Task IgnoreExceptionsOfTypes(this Task task, params Type[] exceptionTypes)
	{
		ArgumentNullException.ThrowIfNull(task);

		try
		{
			await task.ConfigureAwait(false);
		}
		catch (Exception exception) when (exceptionTypes.Any(type => type.IsInstanceOfType(exception)))
		{
		}
	}

	/// <summary>
	/// Receives exactly <paramref name="size"/> bytes into the buffer, or fewer if the peer closes the connection;
	/// a datagram socket returns one datagram.
	/// </summary>
	/// <returns>The number of bytes received.</returns>
	public static async Task<int> ReceiveTaskAsync(this Socket socket, byte[] buffer, int offset, int size)
	{
		ArgumentNullException.ThrowIfNull(socket);

		if (socket.SocketType != SocketType.Stream)
			return await socket.ReceiveAsync(new ArraySegment<byte>(buffer, offset, size), SocketFlags.None).ConfigureAwait(false);

		var received = 0;
		while (received < size)
		{
			var count = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, offset + received, size - received), SocketFlags.None).ConfigureAwait(false);
			if (count == 0)
				break;

			received += count;
		}

		return received;
	}
}
