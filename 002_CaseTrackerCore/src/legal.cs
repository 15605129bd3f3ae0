/*
 * Defines the records for a legal-control request and its cost estimate, whose caption turns the
 * counts into a one-line Russian summary.
 */
using Microsoft.Data.Sqlite;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text.Json;
using Path = System.IO.Path;

namespace CaseTracker.Core;

public sealed record LegalControlDraft(
    Guid Id,
    string Name,
    string Contact,
    string Comment,
    List<Guid>? RequestIds,
    List<Guid>? CaseIds,
    DateTimeOffset At,
    string Status);

public sealed record LegalControlEstimate(int Cases, int Searches, int ExtraSources, int Negotiable, int Monthly)
{
    /// <summary>
    /// The participant-request count is Searches plus Negotiable. The monthly price appears only
    /// when Cases plus Searches is positive, so Cases 0, Searches 0, Negotiable 2 gives a count of
    /// 2, no price, and the regional-search note.
    /// </summary>
    public string Caption => $"Дел: {Cases} · Запросов по участникам: {Searches + Negotiable} · " +
        (Cases + Searches > 0 ? $"Предварительно {Monthly:N0} ₽/мес." : "Стоимость по согласованию") +
        (Negotiable > 0 ? "; региональный поиск — по согласованию" : "");
}
