/*
 * Holds one legal center's service terms as data: its name, contact email and tariff figures.
 * Default takes every price field from LegalControlTariff.Standard.
 */
namespace CaseTracker.Core;

/// <summary>
/// Условия услуги одного юридического центра, вынесенные в данные.
/// </summary>
public sealed record LegalControlProvider(
    string Name,
    string Email,
    int First,
    int Next,
    int IncludedSources,
    int ExtraSource)
{
    /// <summary>
    /// The default provider's prices follow the standard tariff, so changing that tariff changes
    /// these values too.
    /// </summary>
    public static LegalControlProvider Default { get; } = new(
        "Адвокатское бюро «Северная гавань»",
        "control@legal-bureau.example",
        LegalControlTariff.Standard.First,
        LegalControlTariff.Standard.Next,
        LegalControlTariff.Standard.IncludedSources,
        LegalControlTariff.Standard.ExtraSource);
}
