/*
 * Keeps sign-in state for a regular user or an employee, with the refresh token and employee flag
 * held in the token store and the access token in a shared holder. Sign-in, sign-up and
 * InitializeAsync get tokens, then load the session through UpdateSessionAsync, which itself goes
 * through FetchWithAuthAsync. FetchWithAuthAsync adds the bearer token and, on a 401, refreshes
 * once and resends. The endpoint URLs switch on IsEmployee, so that flag must be set before any
 * refresh, session or logout call. LogOutAsync clears all state and raises LoggedOut.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using SyreLia.Exceptions;
using SyreLia.Models;

namespace SyreLia.Services;

public partial class SessionService(
    ITokenStore tokenStore,
    AccessTokenHolder accessToken,
    HttpClient http) : ObservableObject
{
    private readonly ITokenStore _tokenStore = tokenStore;
    private readonly AccessTokenHolder _accessToken = accessToken;
    private readonly HttpClient _http = http;

    [ObservableProperty]
    private bool _isAuthenticated = false;
    [ObservableProperty]
    private bool _isEmployee = false;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusinessName))]
    private SessionInfo? _session;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BusinessName))]
    private EmployeeSessionInfo? _employeeSession;
    /// <summary>
    /// The regular session wins when both are set; both backing fields raise change notices for
    /// this property.
    /// </summary>
    public string? BusinessName => Session?.BusinessName ?? EmployeeSession?.BusinessName;
    /// <summary>
    /// Each URL is read at use, not cached, so it follows IsEmployee as it stands at that moment.
    /// </summary>
    private string RefreshUrl => IsEmployee ? "api/auth/employee/refresh" : "api/auth/refresh";
    private string SessionUrl => IsEmployee ? "api/auth/employee/session" : "api/auth/session";
    private string LogoutUrl => IsEmployee ? "api/auth/employee/logout" : "api/auth/logout";

    /// <summary>
    /// The employee flag is restored before the refresh so that RefreshUrl picks the matching
    /// endpoint. The refresh result is ignored because TryRefreshAsync sets IsAuthenticated itself.
    /// </summary>
    public async Task InitializeAsync()
    {
        var refreshToken = _tokenStore.GetRefreshToken();
        var isEmployee = _tokenStore.GetIsEmployee();

        if (refreshToken is null)
        {
            IsAuthenticated = false;
            return;
        }

        IsEmployee = isEmployee;
        await TryRefreshAsync(refreshToken);
    }

    public Task SignIn(string email, string password)
        => AuthenticateAsync("api/auth/signin", new { email, password }, false);

    public Task SignUp(SignUpBody body)
        => AuthenticateAsync("api/auth/signup", body, false);

    public Task EmployeeSignIn(string businessName, string username, string password)
        => AuthenticateAsync("api/auth/employee/signin", new { businessName, username, password }, true);

    /// <summary>
    /// A failed status throws through ThrowAuthExceptionAsync, and an empty body throws
    /// "unknown-error". IsEmployee and the access token are set before UpdateSessionAsync, so the
    /// session request goes to the right URL with the new bearer token.
    /// </summary>
    private async Task AuthenticateAsync(string url, object payload, bool employee)
    {
        var resp = await _http.PostAsJsonAsync(url, payload);
        if (!resp.IsSuccessStatusCode) await ThrowAuthExceptionAsync(resp);

        var result = await resp.Content.ReadFromJsonAsync<SignInResponse>()
            ?? throw new AuthException("unknown-error");
        IsEmployee = employee;
        _tokenStore.SaveIsEmployee(employee);
        _accessToken.Token = result.AccessToken;
        _tokenStore.SaveRefreshToken(result.RefreshToken);
        IsAuthenticated = true;

        await UpdateSessionAsync();
    }

    /// <summary>
    /// Always throws: a non-blank text/plain body becomes the message, and any other content type
    /// or a blank body gives "unknown-error".
    /// </summary>
    private static async Task ThrowAuthExceptionAsync(HttpResponseMessage response) {
        string? mediaType = response.Content.Headers.ContentType?.MediaType;

        if (mediaType is not null && mediaType.Contains("text/plain")) {
            var body = await response.Content.ReadAsStringAsync();
            throw new AuthException(string.IsNullOrWhiteSpace(body) ? "unknown-error" : body);
        }
        else {
            throw new AuthException("unknown-error");
        }
    }

    /// <summary>
    /// Sends a PATCH with the refresh token in a header. On success it stores the new access token
    /// and the returned refresh token, then reloads the session. A failed status, a null body or an
    /// exception all end in signed-out and false.
    /// </summary>
    private async Task<bool> TryRefreshAsync(string refreshToken)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Patch, RefreshUrl);
            request.Headers.Add("RefreshToken", refreshToken);

            var response = await _http.SendAsync(request);
            // A logout or another sign-in while the refresh was under way has replaced the stored
            // token; the answer is dropped so that it cannot bring the old session back.
            if (_tokenStore.GetRefreshToken() != refreshToken) return IsAuthenticated;
            if (response.IsSuccessStatusCode)
            {
                var tokens = await response.Content.ReadFromJsonAsync<SignInResponse>();
                if (tokens is not null)
                {
                    _accessToken.Token = tokens.AccessToken;
                    _tokenStore.SaveRefreshToken(tokens.RefreshToken);
                    IsAuthenticated = true;
                    // UpdateSessionAsync logs its own errors, so a failed session load still
                    // leaves this returning true.
                    await UpdateSessionAsync();
                    return true;
                }
            }
        }
        catch (Exception e)
        {
            // Errors are logged rather than rethrown and fall through to the signed-out result
            // below.
            Logger.Error(e.Message);
        }

        IsAuthenticated = false;
        return false;
    }

    public Task<HttpResponseMessage> FetchWithAuthAsync(Func<HttpRequestMessage> requestFactory)
        => FetchWithAuthAsync(requestFactory, CancellationToken.None);

    /// <summary>
    /// The factory is called for each send because a request message can be sent only once. There
    /// is at most one retry: a second 401 is returned as it is. The caller owns the returned
    /// response.
    /// </summary>
    public async Task<HttpResponseMessage> FetchWithAuthAsync(
        Func<HttpRequestMessage> requestFactory,
        CancellationToken ct)
    {
        var response = await SendWithTokenAsync(requestFactory(), ct);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            var refreshToken = _tokenStore.GetRefreshToken();
            // With no stored refresh token no refresh is tried, and the 401 is handed back.
            var refreshed = refreshToken is not null && await TryRefreshAsync(refreshToken);

            if (!refreshed)
            {
                IsAuthenticated = false;
                return response;
            }

            // Cancellation is checked only before the resend, since the refresh itself does not
            // take the token.
            ct.ThrowIfCancellationRequested();

            // The first response is disposed before it is replaced, so only the retried one
            // reaches the caller.
            response.Dispose();
            response = await SendWithTokenAsync(requestFactory(), ct);
        }

        return response;
    }

    /// <summary>
    /// An empty token leaves the Authorization header off, so the request goes out unauthenticated.
    /// </summary>
    private Task<HttpResponseMessage> SendWithTokenAsync(HttpRequestMessage request, CancellationToken ct)
    {
        if (!string.IsNullOrEmpty(_accessToken.Token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken.Token);
        return _http.SendAsync(request, ct);
    }

    /// <summary>
    /// Fills the session property that matches IsEmployee and clears the other, so BusinessName
    /// reflects one kind only. A failed status leaves both as they were, and errors are logged, not
    /// thrown.
    /// </summary>
    public async Task UpdateSessionAsync()
    {
        try
        {
            var response = await FetchWithAuthAsync(() => new HttpRequestMessage(HttpMethod.Get, SessionUrl));

            if (!response.IsSuccessStatusCode) return;

            if (IsEmployee)
            {
                EmployeeSession = await response.Content.ReadFromJsonAsync<EmployeeSessionInfo>();
                Session = null;
            }
            else
            {
                Session = await response.Content.ReadFromJsonAsync<SessionInfo>();
                EmployeeSession = null;
            }
        }
        catch (Exception e)
        {
            Logger.Error(e.Message);
        }
    }

    /// <summary>
    /// Raised last in LogOutAsync, after local state is cleared, whether or not the server call
    /// succeeded.
    /// </summary>
    public event Action? LoggedOut;

    public async Task LogOutAsync()
    {
        try
        {
            // Sent with an empty header value when no refresh token is stored. Read for each send, so
            // a retry after a 401 sends the token that the refresh saved.
            await FetchWithAuthAsync(
                () => new HttpRequestMessage(HttpMethod.Delete, LogoutUrl)
                {
                    Headers = { { "RefreshToken", _tokenStore.GetRefreshToken() ?? string.Empty } }
                }
            );
        }
        catch (Exception e)
        {
            Logger.Error(e.Message);
        }
        finally
        {
            IsAuthenticated = false;
            // Reset only after the request has gone out, since the factory reads LogoutUrl while
            // sending.
            IsEmployee = false;
            Session = null;
            EmployeeSession = null;
            _accessToken.Token = string.Empty;
            _tokenStore.ClearTokens();
            LoggedOut?.Invoke();
        }
    }
}
