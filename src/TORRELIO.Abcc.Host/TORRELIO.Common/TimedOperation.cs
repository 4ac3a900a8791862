using System.Diagnostics;

namespace TORRELIO.Common;

/// <summary>
/// Measures the time of an operation and, when given a timeout, raises <see cref="OperationTimedOut"/> once
/// the operation has run that long without being stopped or reset.
/// </summary>
public sealed class TimedOperation : IDisposable
{
	/// <summary>
	/// Carries the timeout, in milliseconds, that was exceeded.
	/// </summary>
	public class OperationTimedOutEventArgs : EventArgs
	{
		public int Timeout { get; private set; }

		public OperationTimedOutEventArgs(int timeout)
		{
			Timeout = timeout;
		}
	}

	private readonly Stopwatch stopwatch = new Stopwatch();
	private readonly Timer timer;
	private readonly object timerLock = new object();
	private bool isDisposed;

	/// <summary>
	/// Gets the timeout in milliseconds; 0 or less means that the operation never times out.
	/// </summary>
	public int Timeout { get; }

	public long ElapsedMilliseconds => stopwatch.ElapsedMilliseconds;

	public event EventHandler<OperationTimedOutEventArgs> OperationTimedOut;

	public TimedOperation() : this(0)
	{
	}

	public TimedOperation(int timeout)
	{
		Timeout = timeout;
		timer = new Timer(_ => OnTimerElapsed());
	}

	/// <summary>
	/// Starts, or resumes, the measurement; a running measurement goes on unchanged.
	/// </summary>
	/// <exception cref="ObjectDisposedException">The instance is disposed.</exception>
	public void Start()
	{
		lock (timerLock)
		{
			ObjectDisposedException.ThrowIf(isDisposed, this);
			if (stopwatch.IsRunning)
				return;

			stopwatch.Start();
			Arm();
		}
	}

	/// <summary>
	/// Stops the measurement, keeping the elapsed time.
	/// </summary>
	public void Stop()
	{
		lock (timerLock)
		{
			stopwatch.Stop();
			Disarm();
		}
	}

	/// <summary>
	/// Stops the measurement and sets the elapsed time to zero.
	/// </summary>
	public void Reset()
	{
		lock (timerLock)
		{
			stopwatch.Reset();
			Disarm();
		}
	}

	/// <summary>
	/// Starts a new measurement from zero.
	/// </summary>
	/// <exception cref="ObjectDisposedException">The instance is disposed.</exception>
	public void Restart()
	{
		lock (timerLock)
		{
			ObjectDisposedException.ThrowIf(isDisposed, this);
			stopwatch.Restart();
			Arm();
		}
	}

	public void Dispose()
	{
		lock (timerLock)
		{
			if (isDisposed)
				return;

			isDisposed = true;
			stopwatch.Stop();
			timer.Dispose();
		}
	}

	private void Arm()
	{
		if (Timeout > 0)
			timer.Change(Math.Max(0, Timeout - stopwatch.ElapsedMilliseconds), System.Threading.Timeout.Infinite);
	}

	private void Disarm()
	{
		if (!isDisposed)
			timer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
	}

	private void OnTimerElapsed()
	{
		lock (timerLock)
		{
			if (isDisposed || !stopwatch.IsRunning)
				return;

			if (stopwatch.ElapsedMilliseconds < Timeout)
			{
				Arm();
				return;
			}

			stopwatch.Stop();
		}

		OperationTimedOut?.Invoke(this, new OperationTimedOutEventArgs(Timeout));
	}
}
