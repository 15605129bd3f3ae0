using System.Linq;
using CaseTracker.App.Services;
using CaseTracker.Core;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel
{
	/// <summary>
	/// The finally block reloads on every path, using CancellationToken.None so the view reflects
	/// any partial work even after cancellation or failure.
	/// </summary>
	private async Task RunManualAsync(Observation observation, CancellationToken token)
	{
		try
		{
			if (observation.IsServer) { RequireServerScope(observation.Scope); await RunPricedServerRequestsAsync(new[] { observation }, token); }
			else
			{
				// Guards against the workspace switching while the command was queued.
				if (!Workspace.Contains(observation.Scope)) throw new InvalidOperationException("Владелец запроса изменился.");
				Notify(await _manual.RunAsync(observation, new Progress<string>(s => ProgressText = s), token), observation.LastError != null);
				if (IsConnected)
					await new SoltedexSync(Repository, _soltedex).SyncAsync(null, token);
			}
		}
		finally { await ReloadAsync(CancellationToken.None); }
	}
}
