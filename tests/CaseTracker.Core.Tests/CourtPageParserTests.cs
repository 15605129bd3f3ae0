using CaseTracker.Core.Parsing;

namespace CaseTracker.Core.Tests;

public class CourtPageParserTests
{
    [Fact]
    public void MoscowCasePageYieldsNumberCourtAndParties()
    {
        const string html = """
            <html><head><title>Карточка | Гражданское дело</title></head><body>
            <ul class="breadcrumb"><li><a href="/rs/tverskoj">Тверской районный суд</a></li></ul>
            <div class="detail-cart">
              <div class="row_card"><div class="left">Номер дела</div><div class="right">Дело № 02-1234/2025</div></div>
              <div class="row_card"><div class="left">Судья</div><div class="right">Иванова А. А.</div></div>
              <div class="row_card"><div class="left">Стороны</div><div class="right">
                <strong>Истец:</strong> ООО «Ромашка» <strong>Ответчик:</strong> Петров П. П.</div></div>
            </div></body></html>
            """;
        Assert.True(CourtAddressValidator.TryValidateCaseUrl(
            "https://mos-gorsud.ru/rs/tverskoj/services/cases/civil/details/0a1b2c3d-0000-4000-8000-000000000001",
            out var address, out var error), error);

        CanonicalCase result = new CourtPageParser().ParseCanonical(html, address!, DateTimeOffset.UtcNow);

        Assert.Equal("02-1234/2025", result.Case.Number);
        Assert.Equal("Тверской районный суд", result.Case.CourtName);
        Assert.Equal("Иванова А. А.", result.Case.Judge);
        Assert.Equal(
            [("plaintiff", "ООО «Ромашка»"), ("defendant", "Петров П. П.")],
            result.Parties.Select(party => (party.Role, party.Name)));
    }
}
