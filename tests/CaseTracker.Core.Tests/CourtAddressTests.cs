/*
 * Exercises the checks that run on a link or case number before a case is tracked.
 * CourtAddressValidator accepts or refuses a link and names its CourtPortal, and CourtUrl maps
 * mirrors and variants of one card to a single form. ArbitrCaseNumber and KnownCase recognise
 * arbitration numbers and vet user input against two flags. Refusals are checked by a fragment of
 * their message, so the wording is pinned as well as the outcome.
 */
using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class CourtAddressTests
{
    /// <summary>
    /// One card link per CourtPortal value, plus both kad forms: a card by GUID and a search by
    /// number. Sudrf and KasSudrf are both sudrf subdomains, so only the host prefix separates the
    /// cassation court.
    /// </summary>
    [Theory]
    [InlineData("https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000001", CourtPortal.MosGorsud)]
    [InlineData("https://mos-sud.ru/312/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000002", CourtPortal.MosSud)]
    [InlineData("https://oblsud--svd.sudrf.ru/modules.php?name=sud_delo&name_op=case&case_id=1&case_uid=abc&delo_id=1540005", CourtPortal.Sudrf)]
    [InlineData("https://2kas.sudrf.ru/modules.php?name=sud_delo&name_op=case&case_id=7&delo_id=2800001", CourtPortal.KasSudrf)]
    [InlineData("https://vsrf.ru/lk/practice/cases/12345", CourtPortal.Vsrf)]
    [InlineData("https://5.tat.msudrf.ru/modules.php?name=sud_delo&op=cs&case_id=123&delo_id=1540005", CourtPortal.FederalMagistrate)]
    [InlineData("https://mirsud.spb.ru/cases/detail/17/?id=2-123/2024-17", CourtPortal.SpbMagistrate)]
    [InlineData("https://mirsud.tatarstan.ru/sovetsky-5/cases/details/555", CourtPortal.TatarstanMagistrate)]
    [InlineData("https://kad.arbitr.ru/Card/0A1B2C3D-0000-4000-8000-000000000003", CourtPortal.KadArbitr)]
    [InlineData("https://kad.arbitr.ru/Kad/Card?number=А40-1234/2024", CourtPortal.KadArbitr)]
    public void CaseLinkOfEachPortalIsAccepted(string url, CourtPortal portal)
    {
        Assert.True(CourtAddressValidator.TryValidateCaseUrl(url, out var address, out var error), error);
        Assert.Equal(portal, address!.Portal);
    }

    /// <summary>
    /// Each link breaks a different rule: no scheme, plain HTTP, an explicit port, user info, an
    /// unknown host, or a known host whose path is not a case card. A host that only ends in the
    /// same letters as a sudrf host is unknown, and a kad query is refused without a valid
    /// arbitration number.
    /// </summary>
    [Theory]
    [InlineData("mos-gorsud.ru/rs/tverskoj", "начиная с https://")]
    [InlineData("http://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b", "только HTTPS")]
    [InlineData("https://mos-gorsud.ru:8443/rs/tverskoj/services/cases/civil/details/0a1b", "сетевой порт")]
    [InlineData("https://user@vsrf.ru/lk/practice/cases/1", "учётные данные")]
    [InlineData("https://evilsudrf.ru/modules.php?name_op=case", "нет встроенного адаптера")]
    [InlineData("https://mos-gorsud.ru/rs/tverskoj", "не на карточку дела")]
    [InlineData("https://kad.arbitr.ru/Kad/Card?number=40-1234", "не на карточку дела")]
    public void OtherLinksAreRefusedWithTheirReason(string url, string reason)
    {
        Assert.False(CourtAddressValidator.TryValidateCaseUrl(url, out var address, out var error));
        Assert.Null(address);
        Assert.Contains(reason, error);
    }

    /// <summary>
    /// A numbered mirror is stored under the primary host, so links to one card compare equal.
    /// ForUserOpen moves a card path back onto the mirror but leaves the search page on the primary
    /// host, so its choice depends on the path as well as the host.
    /// </summary>
    [Fact]
    public void MirrorLinkIsValidatedOntoThePrimaryMoscowHost()
    {
        Assert.True(CourtAddressValidator.TryValidateCaseUrl(
            "https://7mos-sud.ru/312/cases/civil/details/0a1b2c3d", out var address, out _));
        Assert.Equal(CourtPortal.MosSud, address!.Portal);
        Assert.Equal("https://mos-sud.ru/312/cases/civil/details/0a1b2c3d", address.Uri.AbsoluteUri);
        Assert.Equal("mos-sud.ru", address.DisplayHost);
        Assert.Equal("https://7mos-sud.ru/312/cases/civil/details/0a1b2c3d", CourtUrl.ForUserOpen(address.Uri).AbsoluteUri);
        Assert.Equal("https://mos-sud.ru/search", CourtUrl.ForUserOpen(new Uri("https://mos-sud.ru/search")).AbsoluteUri);
    }

    /// <summary>
    /// CardKey drops www and mirror prefixes, lower-cases the kad GUID and folds the mkad host into
    /// kad. A kad number query becomes the canonical number, percent-encoded, with other parameters
    /// removed. The Moscow card loses query and fragment, vsrf keeps its query, and a non-URL comes
    /// back unchanged.
    /// </summary>
    [Theory]
    [InlineData("https://www.7mos-sud.ru/312/cases/civil/details/0a1b?page=2#top", "https://mos-sud.ru/312/cases/civil/details/0a1b")]
    [InlineData("https://mkad.arbitr.ru/Card/0A1B2C3D-0000-4000-8000-000000000003", "https://kad.arbitr.ru/Card/0a1b2c3d-0000-4000-8000-000000000003")]
    [InlineData("https://kad.arbitr.ru/Kad/Card?number=a40-1234/24&tab=1", "https://kad.arbitr.ru/Kad/Card?number=%D0%9040-1234%2F2024")]
    [InlineData("https://vsrf.ru/lk/practice/cases/1?x=1#a", "https://vsrf.ru/lk/practice/cases/1?x=1")]
    [InlineData("not a link", "not a link")]
    public void CardKeyMatchesVariantsOfOneCard(string url, string key)
    {
        Assert.Equal(key, CourtUrl.CardKey(url));
    }

    /// <summary>
    /// Canonical numbers use a Cyrillic capital letter, no spaces, a plain hyphen and a four-digit
    /// year. YearDigits keeps the year as typed, so 24 stays 24. Trailing text is ignored, but a
    /// five-digit year, another letter or no year rejects the input.
    /// </summary>
    [Theory]
    [InlineData("a12-345/24", "А12-345/2024", "24")]
    [InlineData(" А 40 – 1234 / 2024 ", "А40-1234/2024", "2024")]
    [InlineData("А40-1234/2024 (обособленный спор)", "А40-1234/2024", "2024")]
    [InlineData("А40-1234/20245", null, null)]
    [InlineData("Б40-1234/2024", null, null)]
    [InlineData("А40-1234", null, null)]
    [InlineData("", null, null)]
    public void ArbitrationNumberIsRecognisedAndNormalised(string input, string? canonical, string? year)
    {
        ArbitrCaseMatch? match = ArbitrCaseNumber.Match(input);
        Assert.Equal(canonical, match?.Canonical);
        Assert.Equal(year, match?.YearDigits);
        Assert.Equal(canonical is not null, KnownCase.IsArbitrNumber(input));
    }

    /// <summary>
    /// An arbitration number is refused when both flags are false and passes when both are true. A
    /// kad card link with only the first flag set gets ChooseSoltedex. A UID or vsrf card passes
    /// with neither flag, while a non-card vsrf link or free text is refused.
    /// </summary>
    [Theory]
    [InlineData("  ", false, false, KnownCase.EmptyIdentifier)]
    [InlineData("А40-1234/2024", false, false, KnownCase.LocalBlocked)]
    [InlineData("https://kad.arbitr.ru/Card/0a1b2c3d-0000-4000-8000-000000000003", true, false, KnownCase.ChooseSoltedex)]
    [InlineData("А40-1234/2024", true, true, null)]
    [InlineData("77rs0001-01-2024-000123-45", false, false, null)]
    [InlineData("https://vsrf.ru/lk/practice/cases/12345", false, false, null)]
    [InlineData("https://vsrf.ru/about", false, false, "не на карточку дела")]
    [InlineData("дело Иванова", false, false, KnownCase.InvalidIdentifier)]
    public void KnownCaseInputIsChecked(string input, bool connected, bool server, string? error)
    {
        string? result = KnownCase.KnownCaseError(input, connected, server);
        if (error is null || result is null) Assert.Equal(error, result);
        else Assert.Contains(error, result);
    }

    [Fact]
    public void KnownCaseHintAndCaptionNameTheArbitrationCase()
    {
        // The year line appears only when a two-digit year was expanded. A kad search link is read
        // from its decoded query, with Latin A taken as the Cyrillic letter.
        Assert.Equal("А12-345/2024\nГод 24 записан как 2024.\n" + KnownCase.KadExplanation, KnownCase.Hint("a12-345/24"));
        Assert.Equal("А40-1/2024\n" + KnownCase.KadExplanation, KnownCase.Hint("https://kad.arbitr.ru/Kad/Card?number=A40-1%2F2024"));
        Assert.Null(KnownCase.Hint("https://vsrf.ru/lk/practice/cases/12345"));

        // KindCaption reads Input as well as Kind, so a Uid request holding an arbitration number
        // is captioned as a kad number search.
        Assert.Equal("По номеру в КАД", KnownCase.KindCaption(new Observation { Kind = MonitoringRequestKind.Uid, Input = "А40-1/2024" }));
        Assert.Equal("По УИД", KnownCase.KindCaption(new Observation { Kind = MonitoringRequestKind.Uid, Input = "77RS0001-01-2024-000123-45" }));
        Assert.Equal("По ссылке в КАД", KnownCase.KindCaption(new Observation { Kind = MonitoringRequestKind.DirectUrl, Input = "https://kad.arbitr.ru/Card/0a1b2c3d-0000-4000-8000-000000000003" }));
        Assert.True(KnownCase.RequiresSoltedex(new Observation { Kind = MonitoringRequestKind.Uid, Input = "А40-1/2024" }));
        Assert.False(KnownCase.RequiresSoltedex(new Observation { Kind = MonitoringRequestKind.DirectUrl, Input = "https://vsrf.ru/lk/practice/cases/1" }));
    }
}
