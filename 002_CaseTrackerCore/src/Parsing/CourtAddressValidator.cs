/*
 * Checks that a user-supplied link is an HTTPS case-card page on one of the supported court sites.
 * TryValidateHost checks scheme, credentials and port, then maps the host to a CourtPortal.
 * TryValidateCaseUrl then checks the path or query against that portal's card shape. A URL that
 * passes is normalized by CourtUrl.NormalizeCanonical and returned with its portal and lowercased
 * host. TryValidateNetworkTarget exposes the host check alone, so an outgoing request can be held
 * to the same allowed hosts.
 */
using System.Text.RegularExpressions;

namespace CaseTracker.Core.Parsing;

public static partial class CourtAddressValidator
{
    public static bool TryValidateCaseUrl(string input, out ValidatedCourtAddress? address, out string error)
    {
        address = null;
        error = "";
        // Leading and trailing whitespace is trimmed. Relative URLs are rejected.
        if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out Uri? uri))
        {
            error = "Введите полную ссылку на карточку дела, начиная с https://.";
            return false;
        }

        if (!TryValidateHost(uri, out CourtPortal portal, out error))
        {
            return false;
        }

        // The card-shape tests run on the URL as entered, not on the normalized URL.
        bool cardPage = portal switch
        {
            CourtPortal.MosGorsud or CourtPortal.MosSud => MoscowCasePathRegex().IsMatch(uri.AbsolutePath),
            CourtPortal.Sudrf or CourtPortal.KasSudrf => QueryValue(uri, "name_op").Equals("case", StringComparison.OrdinalIgnoreCase),
            CourtPortal.FederalMagistrate => QueryValue(uri, "case_id").Length > 0,
            CourtPortal.TatarstanMagistrate => uri.AbsolutePath.Contains("/details/", StringComparison.OrdinalIgnoreCase),
            CourtPortal.SpbMagistrate => uri.AbsolutePath.Contains("/detail/", StringComparison.OrdinalIgnoreCase) && QueryValue(uri, "id").Length > 0,
            CourtPortal.KadArbitr => IsKadCard(uri),
            CourtPortal.Vsrf => VsrfCasePathRegex().IsMatch(uri.AbsolutePath),
            _ => false,
        };
        if (!cardPage)
        {
            error = "Ссылка ведёт не на карточку дела. Откройте дело на сайте суда и скопируйте адрес страницы с подробностями.";
            return false;
        }

        Uri normalized = CourtUrl.NormalizeCanonical(uri);
        // The stored host comes from the normalized URI, not the input.
        address = new ValidatedCourtAddress(normalized, portal, normalized.IdnHost.ToLowerInvariant());
        return true;
    }

    public static bool TryValidateNetworkTarget(Uri uri, out CourtPortal portal, out string error)
        => TryValidateHost(uri, out portal, out error);

    private static bool TryValidateHost(Uri uri, out CourtPortal portal, out string error)
    {
        // The portal is a placeholder when the method returns false. Callers should read it only
        // on success.
        portal = CourtPortal.MosGorsud;
        error = "";
        if (!uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            error = "Для защиты данных разрешены только HTTPS-ссылки на сайты судов.";
            return false;
        }

        // With HTTPS the default port is 443, so an explicit ":443" passes and any other port
        // fails.
        if (!string.IsNullOrEmpty(uri.UserInfo) || (!uri.IsDefaultPort && uri.Port != 443))
        {
            error = "Ссылка содержит недопустимые учётные данные или сетевой порт.";
            return false;
        }

        // A trailing dot is trimmed and the host lowercased, so "HOST." and "host" compare equal.
        string host = uri.IdnHost.TrimEnd('.').ToLowerInvariant();
        if (IsHost(host, "mos-gorsud.ru"))
        {
            portal = CourtPortal.MosGorsud;
            return true;
        }

        if (IsHost(host, "mos-sud.ru") || IsHost(host, "7mos-sud.ru"))
        {
            portal = CourtPortal.MosSud;
            return true;
        }

        if (IsHost(host, "vsrf.ru"))
        {
            portal = CourtPortal.Vsrf;
            return true;
        }

        // This ordinal suffix test relies on the lowercasing above.
        if (host.EndsWith(".msudrf.ru", StringComparison.Ordinal))
        {
            portal = CourtPortal.FederalMagistrate;
            return true;
        }

        if (IsHost(host, "mirsud.spb.ru"))
        {
            portal = CourtPortal.SpbMagistrate;
            return true;
        }

        if (IsHost(host, "mirsud.tatarstan.ru"))
        {
            portal = CourtPortal.TatarstanMagistrate;
            return true;
        }

        if (IsHost(host, "kad.arbitr.ru") || IsHost(host, "mkad.arbitr.ru"))
        {
            portal = CourtPortal.KadArbitr;
            return true;
        }

        // Must come before the general sudrf.ru test. Otherwise hosts such as "1kas.sudrf.ru"
        // would match IsHost first and be classed as Sudrf.
        if (KasHostRegex().IsMatch(host))
        {
            portal = CourtPortal.KasSudrf;
            return true;
        }

        if (IsHost(host, "sudrf.ru"))
        {
            portal = CourtPortal.Sudrf;
            return true;
        }

        error = "Для этого сайта пока нет встроенного адаптера. Проверьте поддержку источника в Soltedex.";
        return false;
    }

    /// <summary>
    /// Accepts two forms: /Card/{GUID}, or /Kad/Card with a number parameter that
    /// ArbitrCaseNumber.Normalize does not reject.
    /// </summary>
    private static bool IsKadCard(Uri uri)
    {
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length >= 2 && segments[0].Equals("Card", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(segments[1], out _))
        {
            return true;
        }

        return segments.Length >= 2 && segments[0].Equals("Kad", StringComparison.OrdinalIgnoreCase) &&
               segments[1].Equals("Card", StringComparison.OrdinalIgnoreCase) &&
               ArbitrCaseNumber.Normalize(QueryValue(uri, "number")) is not null;
    }

    /// <summary>
    /// Keys are unescaped and compared case-insensitively, and the first match wins. A key with no
    /// '=' returns "", and a missing key also returns "".
    /// </summary>
    private static string QueryValue(Uri uri, string key)
    {
        foreach (string pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            if (Uri.UnescapeDataString(parts[0]).Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return parts.Length == 2 ? Uri.UnescapeDataString(parts[1]) : "";
            }
        }

        return "";
    }

    /// <summary>
    /// Matches the root domain itself or any subdomain. A host that merely ends with the root text
    /// without a dot does not match.
    /// </summary>
    private static bool IsHost(string host, string root)
        => host.Equals(root, StringComparison.OrdinalIgnoreCase) ||
           host.EndsWith("." + root, StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"/cases/[^/]+/details/[0-9a-f-]+", RegexOptions.IgnoreCase)]
    private static partial Regex MoscowCasePathRegex();

    [GeneratedRegex(@"/lk/practice/(?:cases|appeals|claims)/[^/?#]+", RegexOptions.IgnoreCase)]
    private static partial Regex VsrfCasePathRegex();

    [GeneratedRegex(@"^[1-9]kas\.sudrf\.ru$", RegexOptions.IgnoreCase)]
    private static partial Regex KasHostRegex();
}
