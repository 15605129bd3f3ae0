/*
 * Changes a case's monitoring mode and resolves a case conflict by accepting the Soltedex copy.
 * For a server-scoped case, a mode change is refused while the outbox still holds a case entry for
 * it. Otherwise the case and its upload are committed together, a sync runs, and the view reloads
 * even if the sync fails. Local cases are simply saved. Conflict resolution writes the server
 * version and drops the pending outbox entry and local upload in one commit.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using CaseTracker.App.Services;
using CaseTracker.Core;

namespace CaseTracker.App.ViewModels;

public sealed partial class AppViewModel
{
	public async Task SetCaseModeAsync(TrackedCase card, int mode, CancellationToken token)
	{
		if (card.Scope != Workspace.LocalScope)
		{
			RequireServerScope(card.Scope);
			var outbox = await Repository.LoadAsync<PendingUpload>(card.Scope, "outbox", token);
			// Only one pending case change may exist per case, so a new mode cannot overwrite an
			// upload that has not been sent yet.
			if (outbox.Any(o => o.Resource == "case" && o.EntityId == card.Id)) throw new InvalidOperationException("Сначала завершите отправку предыдущего изменения дела.");
			card.MonitoringMode = mode;
			// Режим не затрагивает исходные данные дела, поэтому устройство не копирует
			// весь набор полей обратно в Soltedex.
			var upload = card.ServerUsn >= 0
				? new LocalUpload("case", card.Id, new JsonObject { ["guid"] = card.Id.ToString(), ["base_usn"] = card.ServerUsn, ["monitoring_mode"] = mode }.ToJsonString())
				: LocalUpload.Case(card);
			// The case record and its upload are committed together, so the stored mode never
			// differs from what will be sent.
			await Repository.CommitAsync(card.Scope, new[]
			{
				new StoredRecord("case", card.Id.ToString(), JsonSerializer.Serialize(card, CaseRepository.Json)),
				upload.Record
			}, token: token);
			// If the sync throws, the finally block still reloads and the exception propagates, so
			// the closing reload and notice are skipped.
			try { await new SoltedexSync(Repository, _soltedex).SyncAsync(token: token); }
			finally { await ReloadAsync(CancellationToken.None); }
		}
		else
		{
			card.MonitoringMode = mode;
			await Repository.SaveAsync(card.Scope, "case", card.Id.ToString(), card, token);
		}
		await ReloadAsync(token);
		Notify($"Режим дела: {PortfolioLabels.Modes[mode]}. Исходные данные сохранены.");
	}

	public async Task ResolveCaseConflictAsync(TrackedCase server, CancellationToken token)
	{
		RequireServerScope(server.Scope);
		var outbox = await Repository.LoadAsync<PendingUpload>(server.Scope, "outbox", token);
		// SingleOrDefault also throws if two conflicting case entries match, not only when none
		// does.
		var pending = outbox.SingleOrDefault(o => o.Resource == "case" && o.EntityId == server.Id && o.Conflict) ?? throw new InvalidOperationException("Конфликт уже изменился. Обновите данные.");
		await Repository.CommitAsync(server.Scope, new[] { new StoredRecord("case", server.Id.ToString(), JsonSerializer.Serialize(server, CaseRepository.Json)) }, deleted: new[] { ("outbox", pending.Id), ("local-upload", "case:" + server.Id.ToString()) }, token: token);
		await ReloadAsync(token); SelectCard(server.Id, server.Scope); Notify("Приняты сведения Soltedex. Локальная история сохранена.");
	}
}
