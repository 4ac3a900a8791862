/*
 * Event arguments carrying a cancellation token and a deferral factory. The generic variant also
 * carries a value.
 */
using System;
using System.Threading;

#nullable enable

namespace Eldatix.Mitedor.BrameNia.ClientBackend.ExternalConnectivity;

public class HandleEvent
{
	private readonly Func<IDisposable> _getDeferral;

	public HandleEvent(Func<IDisposable> deferralProvider, CancellationToken cancellationToken)
	{
		// Rejecting a null provider here means Deferral never has to check for one.
		_getDeferral = deferralProvider ?? throw new ArgumentNullException(nameof(deferralProvider));
		CancellationToken = cancellationToken;
	}

	/// <summary>
	/// Nothing is cached, so each read invokes the provider again and returns a separate result.
	/// </summary>
	public IDisposable Deferral => _getDeferral();
	public CancellationToken CancellationToken { get; }

	/// <inheritdoc />
	public override string ToString() => "HandleEvent";
}

public class HandleEvent<T> : HandleEvent
{
	public HandleEvent(
		T value,
		Func<IDisposable> deferralProvider,
		CancellationToken cancellationToken)
		: base(deferralProvider, cancellationToken)
	{
		Value = value;
	}

	public T? Value { get; }

	/// <inheritdoc />
	public override string? ToString() => Value?.ToString();
}
