/*
 * Holds the display text and pricing for the legal-control offer and assembles an order from
 * selected requests and cases. LegalControlTariff turns its four amounts into Russian price
 * sentences, LegalControlSelection keeps the chosen ids, and LegalControlOrder derives a price
 * line and a pluralized summary from its counts.
 */
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core;

public static class LegalControlFirm {
    public const string Name = "«Юридическая группа Пример»";
    public const string Kind = "Адвокатское бюро г. Москвы";
    public const string KindGenitive = "Адвокатского бюро г. Москвы";

    public const string Email = "control@firm.example";

    public const string Tagline = "Личный юрист следит за изменениями и обсуждает их с вами.";

    public static readonly string[] Features = {
        "Отслеживаем изменения",
        "Объясняем, что они значат",
        "Предлагаем действия и сроки",
        "Личный юрист на связи"
    };
}

public sealed record LegalControlTariff(int First, int Next, int IncludedSources, int ExtraSource) {
    /// <summary>
    /// Standard amounts: 5000 for the first item, 1000 for each next one, 5 included sources and
    /// 100 per extra source.
    /// </summary>
    public static LegalControlTariff Standard { get; } = new(5000, 1000, 5, 100);

    public string Terms => LegalControlText.Rubles(First) + " за первое дело или запрос по участникам и "
                          + LegalControlText.Rubles(Next) + " за каждый следующий";

    public string SourcesTerms =>
        $"В запрос по участникам входят до {IncludedSources} источников, каждый следующий +{LegalControlText.Rubles(ExtraSource)}";
}

public sealed class LegalControlSelection {
    public HashSet<Guid> RequestIds { get; } = new();
    public HashSet<Guid> CaseIds { get; } = new();
}

/// <summary>Поиск дела по нескольким судам показывается одним объектом, не теряя карточку суда.</summary>
public sealed class LegalCaseGroup {
    public LegalCaseGroup(string key, string uid, IReadOnlyList<TrackedCase> cards) {
        Key = key;
        Uid = uid;
        Cards = cards;
    }

    public string Key { get; }
    public string Uid { get; }
    public IReadOnlyList<TrackedCase> Cards { get; }
}

/// <summary>Счётчики поиска без поименного перечня источников.</summary>
public readonly record struct SearchSourceInfo(int Count, bool Broad);

public sealed class LegalControlOrder {
    public required IReadOnlyList<Observation> Requests { get; init; }
    public required IReadOnlyList<LegalCaseGroup> Cases { get; init; }

    public required IReadOnlyList<Guid> MonitoredCaseIds { get; init; }

    /// <summary>
    /// CaseCount and ParticipantCount are set independently of the Cases and Requests lists;
    /// IsEmpty looks at the lists, while the price and summary look at the counts.
    /// </summary>
    public int CaseCount { get; init; }

    public int ParticipantCount { get; init; }
    public required IReadOnlyList<Observation> Negotiable { get; init; }
    public int ExtraSources { get; init; }

    public int? Monthly { get; init; }

    /// <summary>
    /// Negotiable requests count toward the summary total but not toward the priced count used in
    /// PriceText.
    /// </summary>
    public int ParticipantTotal => ParticipantCount + Negotiable.Count;
    public bool IsEmpty => Requests.Count == 0 && Cases.Count == 0;

    public string? PriceText {
        get {
            if (Monthly is not { } monthly || IsEmpty)
                return null;
            // Only negotiable work, or counts left at zero, gives the fixed text «по согласованию»
            // instead of a sum.
            if (CaseCount + ParticipantCount == 0)
                return "по согласованию";
            string per = LegalControlText.Rubles(monthly) + " в месяц";
            // For example Monthly 7000 with one negotiable request gives the monthly sum followed
            // by the regional or country search note.
            return Negotiable.Count == 0 ? per : per + " и поиск по региону или стране по согласованию";
        }
    }

    public string Summary {
        get {
            var parts = new List<string>();
            if (CaseCount > 0)
                parts.Add(LegalControlText.Plural(CaseCount, "дело", "дела", "дел"));
            if (ParticipantTotal > 0)
                parts.Add(LegalControlText.Plural(ParticipantTotal, "запрос по участникам", "запроса по участникам",
                    "запросов по участникам"));
            // For example CaseCount 3, ParticipantCount 1 and one negotiable request join the case
            // phrase for 3 and the request phrase for 2 with « и »; with both totals zero the
            // result is an empty string.
            return string.Join(" и ", parts);
        }
    }
}
