using System.Linq;
using CaseTracker.App.Services;
using CaseTracker.Core;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel
{
	/// <summary>
	/// The finally block reloads on every path, using CancellationToken.None so the view reflects
	/// any partial work even after cancellation or failure.
	/// onServer runs the request in Soltedex even when it is not a server request yet.
	/// </summary>
	private async Task RunManualAsync(Observation observation, CancellationToken token, bool onServer = false)
	{
		try
		{
			if (onServer || observation.IsServer) { RequireServerScope(observation.Scope); await RunPricedServerRequestsAsync(new[] { observation }, token); }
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

	/// <summary>
	/// Prices every request, shows the plan through ConfirmServerRun and starts each run at the
	/// priced revision. Several requests share one quota, so the plan takes the current billing
	/// summary. A plan the balance cannot pay is refused before any run starts.
	/// </summary>
	private async Task RunPricedServerRequestsAsync(IReadOnlyList<Observation> requests, CancellationToken token)
	{
		if (requests.Count == 0) return;
		var sync = new SoltedexSync(Repository, _soltedex!);
		var quotes = new List<QuotedServerRequest>();
		// Conditions still waiting to be sent are published first, so the price is theirs.
		foreach (var request in requests)
			quotes.Add(await sync.QuoteAsync(request, request.PendingOperationId is not null, token));
		await RefreshBillingAsync(token);
		var plan = ServerRunPlan.Create(quotes, _billing);
		// Without a confirmation handler a run is never started silently.
		if (ConfirmServerRun is null)
			throw new InvalidOperationException("Не удалось показать стоимость серверной проверки. Запуск не выполнен.");
		if (!await ConfirmServerRun(plan, token)) { Notify("Серверная проверка не запущена."); return; }
		if (!plan.CanAfford)
			throw new SoltedexException(402, "Не хватает средств для серверной проверки.", "insufficient_funds");
		foreach (var quoted in plan.Requests)
			await sync.StartQuotedAsync(quoted, token);
		Notify("Soltedex принял серверную проверку. Результаты появятся после синхронизации.");
	}
}
