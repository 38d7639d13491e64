/*
 * Starts a background loop on construction that waits on the shared data signal and then drains
 * the shared frame queue. Each non-empty frame is passed on as a frame-received event, until the
 * token is cancelled.
 */
namespace ValraDor.Modules;

public class AsyncWorker
{
	private readonly CancellationToken _cancellationToken;

	public AsyncWorker(CancellationToken cancellationToken)
	{
		_cancellationToken = cancellationToken;
		StartAsync();
	}
	
	private async Task StartAsync()
	{
		while (!_cancellationToken.IsCancellationRequested)
		{
			await GlobalData.DataAvailableSignal.WaitAsync(_cancellationToken);
			while (GlobalData.GlobalComData.TryDequeue(out var comData))
			{
				if(comData.Bytes.Length <= 0) continue;
				AppBus.RaiseFrameReceived(comData);
			}
		}
	}
}
