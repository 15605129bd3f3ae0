/*
 * Manages a Soltedex account over HTTPS. It signs in with a password, verifies the returned
 * identity and sends unauthenticated registration and reset requests. It connects and refreshes a
 * separate cabinet session that supplies module access, subscriptions and the billing summary, and
 * it sends bearer-authorized /sync/v1/ requests. Every state change replaces the whole Session
 * record through a `with` copy and is reported through SessionChanged. Network results are dropped
 * when Session.Scope no longer matches the value captured before the call. Cabinet calls need a
 * cabinet refresh token, which ConnectCabinetAsync obtains after sign-in. Every request runs under
 * a 50-second linked deadline, and every JSON body is read through a size-capped
 * ResponseReadStream.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaseTracker.Core;

/// <summary>Account transport only. The shared server owns hearing monitoring.</summary>
public sealed class SoltedexClient : IDisposable
{
    /// <summary>
    /// One client serves every call; with the default handler, redirects are not followed, so a 3xx
    /// reply counts as unsuccessful and becomes a SoltedexException or a fallback message.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Serializes RefreshAsync, so concurrent 401s on the same access token cause one token
    /// exchange; later waiters see a changed token and return.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);
    /// <summary>
    /// Only RefreshAccountAsync waits on this gate, so two cabinet refreshes never run at the same
    /// time.
    /// </summary>
    private readonly SemaphoreSlim _cabinetGate = new(1, 1);

    public AccountSession? Session { get; private set; }
    public Uri SubscriptionsUri => new(ValidateServer(Session?.Server ?? throw new InvalidOperationException("Войдите в Soltedex.")) + "/account/settings/subscriptions");

    /// <summary>Reads the complete account invoice. It fails closed if the cabinet
    /// authorization cannot prove the currently selected Soltedex account.</summary>
    public async Task<BillingSummary> GetBillingSummaryAsync(CancellationToken token = default)
    {
        // The scope captured here is compared after each refresh, so an invoice is never requested
        // for an account selected in the meantime.
        var scope = Session?.Scope ?? throw new InvalidOperationException("Войдите в Soltedex.");
        // There are at most two passes; the second runs only after a 401 on the first pass forced
        // a cabinet refresh.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // With no cabinet access token, a refresh is tried first; that throws a 401
            // SoltedexException when no cabinet refresh token exists either.
            if (string.IsNullOrEmpty(Session?.CabinetAccessToken))
                await RefreshAccountAsync(token).ConfigureAwait(false);
            var session = Session;
            if (session?.Scope != scope)
                throw new InvalidOperationException("Аккаунт изменился. Повторите обновление счёта.");
            // A refresh that failed has already cleared both cabinet tokens, so an empty token
            // here means the cabinet must be connected again.
            var access = session.CabinetAccessToken;
            if (string.IsNullOrEmpty(access))
                throw new InvalidOperationException("Сведения о счёте недоступны. Повторно войдите в Soltedex, чтобы подключить кабинет.");
            using var request = new HttpRequestMessage(HttpMethod.Get, ValidateServer(session.Server) + "/backend/billing/summary");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            try
            {
                var result = await SendJsonAsync(request, token).ConfigureAwait(false);
                return BillingSummary.Parse(result);
            }
            catch (SoltedexException error) when (error.Status == 401 && attempt == 0)
            {
                await RefreshAccountAsync(token).ConfigureAwait(false);
            }
        }
        throw new InvalidOperationException("Не удалось обновить счёт Soltedex. Повторно войдите в аккаунт.");
    }
    /// <summary>
    /// Called synchronously after each Session replacement, on whichever thread resumed the awaited
    /// call.
    /// </summary>
    public Action<AccountSession>? SessionChanged { get; set; }

    /// <summary>
    /// A supplied handler replaces the default one together with its redirect setting; the restored
    /// session is used as-is.
    /// </summary>
    public SoltedexClient(AccountSession? session = null, HttpMessageHandler? handler = null)
    {
        Session = session;
        _http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(50) };
    }

    public static string ValidateServer(string value)
    {
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort || uri.UserInfo.Length > 0 ||
            uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("Укажите HTTPS-адрес Soltedex без пути и параметров.");
        return uri.GetLeftPart(UriPartial.Authority);
    }
    /// <summary>
    /// Session changes only after the token grant and the identity check both succeed; any failure
    /// leaves the previous session in place.
    /// </summary>
    public async Task<AccountSession> SignInAsync(string server, string login, string password, CancellationToken token = default)
    {
        server = ValidateServer(server);
        using var request = new HttpRequestMessage(HttpMethod.Post, server + "/token")
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "password", ["login"] = login.Trim(), ["password"] = password
            })
        };
        var result = await SendJsonAsync(request, token).ConfigureAwait(false);
        var accessToken = Required(result, "access_token");
        var refreshToken = Required(result, "refresh_token");
        // A missing or non-integer expires_in counts as 3600 seconds, measured from the local
        // clock when the reply arrives.
        var candidate = new AccountSession(
            "", "", server, accessToken, refreshToken,
            DateTimeOffset.UtcNow.AddSeconds(Number(result, "expires_in", 3600)));
        using var meRequest = new HttpRequestMessage(HttpMethod.Get, server + "/sync/v1/me/info");
        meRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        var me = await SendJsonAsync(meRequest, token).ConfigureAwait(false);
        // The guid must parse as a Guid; it becomes AccountId, which ApplyCabinet later compares
        // against the cabinet's answer.
        var guid = Required(me, "guid");
        if (!Guid.TryParse(guid, out _)) throw new InvalidDataException("Soltedex вернул некорректную идентичность аккаунта.");
        Session = candidate with { AccountId = guid, FullName = String(me, "full_name") ?? login.Trim() };
        SessionChanged?.Invoke(Session);
        return Session;
    }

    /// <summary>
    /// The method is not async, so validation errors throw directly from the call rather than
    /// inside the returned task. Names and email are trimmed, the password is not, and it must be
    /// at least 8 characters long.
    /// </summary>
    public Task RegisterAsync(string server, string email, string password,
        string lastName, string firstName, string? secondName = null, string? birthDate = null,
        CancellationToken token = default)
    {
        email = email.Trim();
        lastName = lastName.Trim();
        firstName = firstName.Trim();
        // Blank optional values become null and are then left out of the JSON body entirely.
        secondName = string.IsNullOrWhiteSpace(secondName) ? null : secondName.Trim();
        birthDate = string.IsNullOrWhiteSpace(birthDate) ? null : birthDate.Trim();
        if (lastName.Length == 0 || firstName.Length == 0 || !LooksLikeEmail(email) || password.Length < 8)
            throw new ArgumentException("Заполните фамилию и имя, укажите почту и пароль от 8 символов.");
        // Only the exact yyyy-MM-dd layout with a real calendar day passes; any other layout
        // throws ArgumentException.
        if (birthDate != null &&
            !DateOnly.TryParseExact(birthDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out _))
            throw new ArgumentException("Дата рождения указана неверно.");
        var body = new JsonObject
        {
            ["email"] = email, ["password"] = password,
            ["last_name"] = lastName, ["first_name"] = firstName
        };
        if (secondName != null) body["second_name"] = secondName;
        if (birthDate != null) body["birth_date"] = birthDate;
        return PostBackendAsync(server, "/backend/register", body, token);
    }

    /// <summary>
    /// Like RegisterAsync, it validates synchronously before any request is sent.
    /// </summary>
    public Task ResendConfirmationAsync(string server, string email, CancellationToken token = default)
    {
        email = email.Trim();
        if (!LooksLikeEmail(email))
            throw new ArgumentException("Укажите почту, на которую регистрировали учётную запись.");
        return PostBackendAsync(server, "/backend/register/resend", new JsonObject { ["email"] = email }, token);
    }

    /// <summary>
    /// Any non-blank trimmed login is accepted; the server decides whether it is an email or a
    /// login.
    /// </summary>
    public Task RequestPasswordResetAsync(string server, string login, CancellationToken token = default)
    {
        login = login.Trim();
        if (login.Length == 0)
            throw new ArgumentException("Укажите email или логин, на который зарегистрирована учётка.");
        return PostBackendAsync(server, "/backend/password/forgot", new JsonObject { ["login"] = login }, token);
    }

    /// <summary>Posts an unauthenticated cabinet request and raises a user-facing
    /// error only after Soltedex explicitly rejected or failed it.</summary>
    private async Task PostBackendAsync(string server, string path, JsonObject body, CancellationToken token)
    {
        // Only three fixed paths are allowed, whatever the callers pass.
        if (path is not "/backend/register" and not "/backend/register/resend" and not "/backend/password/forgot")
            throw new ArgumentException("Недопустимый путь API.");
        server = ValidateServer(server);
        using var request = new HttpRequestMessage(HttpMethod.Post, server + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // This deadline adds to the client's own 50-second timeout and ends both the header wait
        // and the error-body read.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(50));
        // Headers-only completion means a successful body is never downloaded.
        using var response = await _http.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return;
        var status = (int)response.StatusCode;
        var message = await ReadServerTextAsync(response, deadline.Token).ConfigureAwait(false);
        // The server's own text takes priority; the status table applies only when the body held
        // no usable "error" or "message" string.
        if (string.IsNullOrWhiteSpace(message))
        {
            message = status switch
            {
                400 => "Сервер не принял данные. Проверьте поля.",
                409 => "Такая учётная запись уже есть.",
                429 => "Слишком много запросов. Повторите позже.",
                502 => "Не удалось отправить письмо. Учётная запись могла быть создана.",
                _ => $"Soltedex временно недоступен (HTTP {status})."
            };
        }
        throw new SoltedexException(status, message);
    }

    /// <summary>
    /// Reads up to 64,000 bytes of a JSON error body and returns "error", else "message". Malformed
    /// JSON, oversize bodies and network failures return null; cancellation still propagates.
    /// </summary>
    private static async Task<string?> ReadServerTextAsync(
        HttpResponseMessage response, CancellationToken token)
    {
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            await using var limited = new ResponseReadStream(stream, 64_000);
            using var document = await JsonDocument.ParseAsync(limited, cancellationToken: token).ConfigureAwait(false);
            return String(document.RootElement, "error") ?? String(document.RootElement, "message");
        }
        catch (Exception error) when (error is JsonException or InvalidDataException or HttpRequestException)
        {
            return null;
        }
    }

    /// <summary>
    /// A read-only, forward-only wrapper that throws InvalidDataException as soon as more than
    /// _limit bytes have been delivered. Length, Position, seeking and writing are not supported.
    /// </summary>
    private sealed class ResponseReadStream : Stream
    {
        private readonly Stream _source;
        private readonly long _limit;
        private long _read;
        public ResponseReadStream(Stream source, long limit) { _source = source; _limit = limit; }
        public override bool CanRead => _source.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Asks for at most one byte beyond the remaining budget so an overflow is noticed. With a
        /// limit of 64,000 and 64,000 bytes already read, Allowed(4096) is 1. If the source yields
        /// that byte, _read becomes 64,001 and Count throws. If it yields 0 because the body ended,
        /// the read succeeds.
        /// </summary>
        private int Allowed(int count) => (int)Math.Min(count, _limit - _read + 1);
        private int Count(int count)
        {
            _read += count;
            if (_read > _limit) throw new InvalidDataException("Ответ Soltedex превышает допустимый размер. Этот ответ не сохранён.");
            return count;
        }
        public override int Read(byte[] buffer, int offset, int count) => Count(_source.Read(buffer, offset, Allowed(count)));
        public override int Read(Span<byte> buffer) => Count(_source.Read(buffer[..Allowed(buffer.Length)]));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
            Count(await _source.ReadAsync(buffer[..Allowed(buffer.Length)], cancellationToken).ConfigureAwait(false));
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override void Flush() => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    public static bool LooksLikeEmail(string value)
    {
        var at = value.IndexOf('@');
        if (at <= 0) return false;
        var domain = value[(at + 1)..];
        return domain.Contains('.') && !domain.StartsWith('.') && !domain.EndsWith('.');
    }

    /// <summary>
    /// Exchanges the refresh token for new tokens unless failedToken is no longer the current
    /// access token. A 400, 401 or 403 from the token endpoint becomes a 401 asking the user to
    /// sign in again; other failures propagate unchanged.
    /// </summary>
    private async Task RefreshAsync(string failedToken, CancellationToken token)
    {
        await _authGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = Session ?? throw new SoltedexException(401, "Войдите в Soltedex.");
            if (current.AccessToken != failedToken) return;   // Another request refreshed it.
            using var request = new HttpRequestMessage(HttpMethod.Post, current.Server + "/token");
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token", ["refresh_token"] = current.RefreshToken
            });
            JsonElement result;
            try
            {
                result = await SendJsonAsync(request, token).ConfigureAwait(false);
            }
            catch (SoltedexException error) when (error.Status is 400 or 401 or 403)
            {
                throw new SoltedexException(401,
                    "Сессия Soltedex истекла. Войдите снова; серверные наблюдения продолжают работать независимо от приложения.");
            }
            // Built from current, captured under the gate, so cabinet fields set concurrently may
            // be lost: current is read again here, and a switch to another account drops the result.
            if (Session?.Scope != current.Scope) return;
            current = Session;
            // Only the three token fields change; every other field comes from Session as it
            // stands after the await.
            Session = current with
            {
                AccessToken = Required(result, "access_token"),
                RefreshToken = Required(result, "refresh_token"),
                ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(Number(result, "expires_in", 3600))
            };
            SessionChanged?.Invoke(Session);
        }
        finally { _authGate.Release(); }
    }

    /// <summary>
    /// Logs in to the cabinet with its own credentials. Rejections, transport and data errors, a
    /// guid mismatch and internal timeouts all clear the cabinet fields and return normally, so the
    /// caller sees the outcome only through Session.Access. Cancellation through the caller's token
    /// propagates.
    /// </summary>
    public async Task ConnectCabinetAsync(string login, string password, CancellationToken token = default)
    {
        var session = Session ?? throw new SoltedexException(401, "Войдите в Soltedex.");
        try
        {
            var result = await CabinetAsync(session.Server, "/backend/login", new JsonObject
            {
                ["username"] = login.Trim(),
                ["password"] = password
            }, token).ConfigureAwait(false);
            ApplyCabinet(session, result);
        }
        catch (Exception error) when (error is SoltedexException or HttpRequestException or
            InvalidDataException or JsonException ||
            (error is OperationCanceledException && !token.IsCancellationRequested))
        {
            ClearCabinet(session);
        }
    }

    /// <summary>Reads the current backend-session identity not merely at login to
    /// the separate account cabinet. A rejection clears stale access data before
    /// any Settings value is rendered, never moving it to another account.</summary>
    public async Task RefreshAccountAsync(CancellationToken token = default)
    {
        // Any failure clears the cabinet fields first, so stale access never outlives a rejected
        // refresh. Afterwards, later calls stop with a 401 at the token check until
        // ConnectCabinetAsync succeeds. SoltedexException is rethrown as-is, transport and data
        // errors become a 503, and anything else, including cancellation, is rethrown.
        await _cabinetGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var session = Session ?? throw new SoltedexException(401, "Войдите в Soltedex.");
            if (string.IsNullOrEmpty(session.CabinetRefreshToken))
                throw new SoltedexException(401, "Нужно заново войти в Soltedex.");
            try
            {
                var result = await CabinetAsync(session.Server, "/backend/account/refresh",
                    new JsonObject { ["refresh_token"] = session.CabinetRefreshToken }, token)
                    .ConfigureAwait(false);
                ApplyCabinet(session, result);
            }
            catch (Exception error)
            {
                ClearCabinet(session);
                if (error is SoltedexException) throw;
                if (error is HttpRequestException or InvalidDataException or JsonException)
                    throw new SoltedexException(503, "Не удалось подтвердить аккаунт Soltedex. Попробуйте позже.");
                throw;
            }
        }
        finally { _cabinetGate.Release(); }
    }

    /// <summary>
    /// Sends an unauthenticated JSON POST through SendJsonAsync, so failures carry the status, code
    /// and quote like any other call.
    /// </summary>
    private async Task<JsonElement> CabinetAsync(string server, string path, JsonObject body, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, server + path)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        return await SendJsonAsync(request, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when the account changed during the call. A reply without a "user" object
    /// throws, and a guid that differs from AccountId throws, case-insensitively. A missing guid is
    /// accepted.
    /// </summary>
    private void ApplyCabinet(AccountSession original, JsonElement result)
    {
        if (Session?.Scope != original.Scope) return;
        if (result.ValueKind != JsonValueKind.Object ||
            !result.TryGetProperty("user", out var user) || user.ValueKind != JsonValueKind.Object)
            throw new InvalidDataException("Soltedex не передал сведения аккаунта.");
        var subscriptions = new List<AccountSubscription>();
        if (user.TryGetProperty("subscriptions", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var item in list.EnumerateArray())
                subscriptions.Add(new AccountSubscription(String(item, "product_code") ?? "",
                    String(item, "valid_until") ?? "", String(item, "status") ?? ""));
        // Tri-state flag: true or false as given, a nonzero integer means true and 0 means false.
        // A string such as "1", a fraction, or a missing key gives null.
        bool? Module(string name)
        {
            return user.TryGetProperty("modules", out var modules)
                   && modules.ValueKind == JsonValueKind.Object
                   && modules.TryGetProperty(name, out var value)
                ? value.ValueKind switch
                {
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number when value.TryGetInt32(out var number) => number != 0,
                    _ => null
                }
                : null;
        }
        var guid = String(user, "guid");
        if (guid != null && !string.Equals(guid, original.AccountId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Кабинет Soltedex вернул другой аккаунт.");
        Session = Session with
        {
            CabinetAccessToken = String(result, "token") ?? String(result, "access_token"),
            CabinetRefreshToken = String(result, "refresh_token") ?? original.CabinetRefreshToken,
            Access = new AccountAccess(Module("monitoring"), Module("base"), Module("chat"), subscriptions)
        };
        SessionChanged?.Invoke(Session);
    }

    /// <summary>
    /// Clears both cabinet tokens and Access only if the same account is still selected, and raises
    /// SessionChanged.
    /// </summary>
    private void ClearCabinet(AccountSession original)
    {
        if (Session?.Scope != original.Scope) return;
        Session = Session with { CabinetRefreshToken = null, CabinetAccessToken = null, Access = null };
        SessionChanged?.Invoke(Session);
    }

    /// <summary>One bounded authorized request. A 401 triggers exactly one refresh.</summary>
    public Task<JsonElement> RequestAsync(HttpMethod method, string path,
        JsonNode? body = null, string? operationId = null, CancellationToken token = default) =>
        RequestWireAsync(method, path, body?.ToJsonString(), operationId, token);

    /// <summary>
    /// The prefix check keeps the bearer token on sync API paths of the session's own server.
    /// operationId is sent as Idempotency-Key on both attempts, so a retry after a 401 reuses the
    /// same key.
    /// </summary>
    public async Task<JsonElement> RequestWireAsync(HttpMethod method, string path,
        string? wireBody = null, string? operationId = null, CancellationToken token = default)
    {
        if (!path.StartsWith("/sync/v1/", StringComparison.Ordinal))
            throw new ArgumentException("Недопустимый путь API.");   // Never leak the bearer token.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var session = Session ?? throw new SoltedexException(401, "Войдите в Soltedex.");
            // A token expiring within 30 seconds is refreshed before sending; for example,
            // ExpiresAt 20 seconds from now triggers RefreshAsync first. RefreshAsync throws when
            // Session is null, so Session is set after it returns.
            if (attempt == 0 && session.ExpiresAt <= DateTimeOffset.UtcNow.AddSeconds(30))
            { await RefreshAsync(session.AccessToken, token).ConfigureAwait(false); session = Session!; }
            using var request = new HttpRequestMessage(method, session.Server + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.AccessToken);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (operationId != null) request.Headers.Add("Idempotency-Key", operationId);
            if (wireBody != null) request.Content = new StringContent(wireBody, Encoding.UTF8, "application/json");
            try { return await SendJsonAsync(request, token).ConfigureAwait(false); }
            catch (SoltedexException error) when (error.Status == 401 && attempt == 0)
            { await RefreshAsync(session.AccessToken, token).ConfigureAwait(false); }
        }
        throw new SoltedexException(401, "Нужно повторно войти в Soltedex.");
    }

    /// <summary>
    /// Sends the request under a 50-second linked deadline and reads the reply headers first.
    /// </summary>
    private async Task<JsonElement> SendJsonAsync(HttpRequestMessage request, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(50));   // Account calls are outside foreground critical paths.
        using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token).ConfigureAwait(false);
        var status = (int)response.StatusCode;
        // On failure, reads up to 64,000 bytes of the error JSON for "error", "code" and an
        // optional "quote" object; unreadable bodies fall back to the status table. A 403 that
        // carries a quote gets the trial-balance message instead of the permission one.
        if (!response.IsSuccessStatusCode)
        {
            string? error = null, code = null;
            BillingQuote? quote = null;
            try
            {
                await using var errorStream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
                using var errorLimited = new ResponseReadStream(errorStream, 64_000);
                using var errorDocument = await JsonDocument.ParseAsync(errorLimited, cancellationToken: deadline.Token).ConfigureAwait(false);
                var data = errorDocument.RootElement;
                error = String(data, "error");
                code = String(data, "code");
                if (data.ValueKind == JsonValueKind.Object &&
                    data.TryGetProperty("quote", out var wrapped) && wrapped.ValueKind == JsonValueKind.Object)
                    quote = BillingQuote.Parse(wrapped);
            }
            catch (Exception failure) when (failure is JsonException or InvalidDataException or HttpRequestException)
            {
            }
            var message = error ?? status switch
            {
                401 => "Сессия истекла.",
                403 when quote != null => "Недостаточно текущего пробного остатка.",
                403 => "Недостаточно прав.",
                409 => "Действие требует обновления данных.",
                429 => "Легалик занят. Повторите позже.",
                >= 500 => "Временная ошибка Soltedex.",
                _ => $"HTTP {status}"
            };
            throw new SoltedexException(status, message, code, quote);
        }
        await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false);
        // Successful bodies are capped at 16 << 20, that is 16,777,216 bytes; a larger body throws
        // InvalidDataException.
        using var limited = new ResponseReadStream(stream, 16 << 20);
        using var document = await JsonDocument.ParseAsync(limited, cancellationToken: deadline.Token).ConfigureAwait(false);
        // Clone keeps the element usable after the JsonDocument is disposed at the end of this
        // method.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// Returns null when the value is not an object, the key is absent, or the value is not a JSON
    /// string.
    /// </summary>
    public static string? String(JsonElement json, string key) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
    /// <summary>
    /// A fraction such as 3.5, a value beyond the long range, or a non-number returns the fallback.
    /// </summary>
    public static long Number(JsonElement json, string key, long fallback = 0) =>
        json.ValueKind == JsonValueKind.Object && json.TryGetProperty(key, out var value) &&
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) ? number : fallback;

    /// <summary>
    /// An empty string counts as missing and throws InvalidDataException.
    /// </summary>
    private static string Required(JsonElement json, string key)
    {
        var value = String(json, key);
        if (string.IsNullOrEmpty(value)) throw new InvalidDataException("Soltedex вернул неполный ответ.");
        return value;
    }

    /// <summary>
    /// Disposing the HttpClient also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose()
    {
        _http.Dispose();
        _authGate.Dispose();
        _cabinetGate.Dispose();
    }
}

/// <summary>
/// Carries the HTTP status, or the 401 and 503 statuses this client creates itself, together with
/// the server's code and any billing quote.
/// </summary>
public sealed class SoltedexException(int status, string message,
    string? code = null, BillingQuote? quote = null) : Exception(message)
{
    public int Status { get; } = status;
    public string? Code { get; } = code;
    public BillingQuote? Quote { get; } = quote;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true for any 402, or for a 409 whose code is
    /// "quote_changed".
    /// </summary>
    public bool IsBillingRefusal => Status == 402 || Status == 409 && Code == "quote_changed";

    /// <summary>
    /// A 409 with no code or an unlisted code counts as a revision conflict, while the busy codes
    /// do not. RetryLater builds on this: a 503, a 429 and a 409 with "already_running" are
    /// retryable. A 409 with "quote_changed" (billing) or with no code (revision conflict) is not,
    /// and neither is a 402.
    /// </summary>
    public bool IsRevisionConflict => Status == 409 && Code is not (
        "quote_changed" or "operation_in_progress" or "run_already_active" or
        "run_already_running" or "already_running" or "run_in_progress");

    /// <summary>Quota and revision refusals belong to normal AI streaming, not to a failed transport.
    /// Keep them distinguishable from temporary outages (5xx, 429 and overload/quota-safety 409).</summary>
    public bool RetryLater => !IsBillingRefusal &&
        (Status >= 500 || Status == 429 || (Status == 409 && !IsRevisionConflict));
}
