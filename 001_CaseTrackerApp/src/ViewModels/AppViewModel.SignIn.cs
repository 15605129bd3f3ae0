/*
 * Signs in with a new client, connects the cabinet, moves guest data into the session scope,
 * installs the client and then syncs. A sync failure is held until after the reload, then
 * rethrown. On any failure the client is disposed unless it was already installed.
 */
using System.Runtime.ExceptionServices;
using CaseTracker.App.Services;
using CaseTracker.Core;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel
{
	public async Task SignInAsync(string server, string login, string password, CancellationToken token)
	{
		var client = _createSoltedexClient();
		try
		{
			await client.SignInAsync(server, login, password, token);
			await client.ConnectCabinetAsync(login, password, token);
			var localObservations = await Repository.LoadAsync<Observation>("local", "observation", token);
			// Counted before adoption, so the notice depends on guest data found at sign-in.
			bool guestDataPresent = localObservations.Count > 0;
			await Repository.AdoptGuestAsync(client.Session.Scope, token);
			AccountNotice = guestDataPresent ? "Для перенесённых запросов проверки по расписанию не включены. Включить их можно в разделе «Запросы»." : "";
			AccountNoticeOpen = guestDataPresent;
			if (!App.IsTestProfile) CredentialStore.Save(client.Session);
			_scope = Workspace.LocalScope;
			SetClient(client);
			await RefreshBillingAsync(token);
			SyncStatus = "Синхронизируем дела и историю с Soltedex…";
			ProgressText = SyncStatus;
			Exception? backgroundExchange = null;
			try { await new SoltedexSync(Repository, client).SyncAsync(new Progress<string>(s => ProgressText = s), token); BackgroundExchangeError = ""; }
			catch (Exception error) { backgroundExchange = error; }
			await ReloadAsync(CancellationToken.None);
			// Rethrown through ExceptionDispatchInfo to keep the sync error's original stack
			// trace.
			if (backgroundExchange != null) ExceptionDispatchInfo.Capture(backgroundExchange).Throw();
			Notify(SyncResultMessage);
		}
		catch { if (!ReferenceEquals(_soltedex, client)) client.Dispose(); throw; }
	}
}
