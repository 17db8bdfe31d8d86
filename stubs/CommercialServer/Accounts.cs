// Stand-in for the account service of the program's own server: e-mail challenges (the code is
// printed to the console instead of mailed), register, login, token refresh, logout, password
// reset and e-mail change, kept in memory for the life of the process.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace CommercialServer;

internal sealed record Account(long Id, string Email, byte[] Salt, byte[] PasswordHash);

internal sealed record Challenge(string Id, string Email, string Purpose, string Code, DateTimeOffset ExpiresAt, long? AccountId);

internal sealed record Session(long AccountId, string AccessToken, string RefreshToken);

internal sealed class Accounts
{
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ResendInterval = TimeSpan.FromSeconds(60);
    private readonly object gate = new();
    private readonly Dictionary<long, Account> byId = [];
    private readonly Dictionary<string, Challenge> challenges = [];
    private readonly Dictionary<string, DateTimeOffset> lastSent = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, Session> byAccess = new();
    private readonly ConcurrentDictionary<string, Session> byRefresh = new();
    private long nextId = 1000;

    public object BeginChallenge(string? email, string purpose, long? accountId = null)
    {
        email = email?.Trim() ?? "";
        if (!IsEmail(email)) return Failure("invalid_email");
        lock (gate)
        {
            Account? existing = Find(email);
            if (purpose is "register" or "change_email" && existing is not null) return Failure("identity_exists");
            if (purpose == "reset_password" && existing is null) return Failure("account_not_found");
            string throttle = purpose + "|" + email;
            if (lastSent.TryGetValue(throttle, out DateTimeOffset sent) && DateTimeOffset.UtcNow - sent < ResendInterval)
                return new { success = false, challengeId = (string?)null, expiresInSeconds = 0, error = "rate_limited",
                    retryAfterSeconds = (int)Math.Ceiling((ResendInterval - (DateTimeOffset.UtcNow - sent)).TotalSeconds) };
            lastSent[throttle] = DateTimeOffset.UtcNow;
            var challenge = new Challenge(Guid.NewGuid().ToString("N"), email, purpose,
                RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6"), DateTimeOffset.UtcNow + ChallengeLifetime, accountId);
            challenges[challenge.Id] = challenge;
            Console.WriteLine($"[mail] to {email}: purpose {purpose}, code {challenge.Code}");
            return new { success = true, challengeId = challenge.Id, expiresInSeconds = (int)ChallengeLifetime.TotalSeconds,
                error = (string?)null, retryAfterSeconds = (int)ResendInterval.TotalSeconds };
        }
    }

    public object Register(string? challengeId, string? code, string? password)
    {
        lock (gate)
        {
            if (Take(challengeId, code, "register", out Challenge? challenge) is { } refused) return refused;
            if (PasswordError(password) is { } weak) return Failure(weak);
            if (Find(challenge!.Email) is not null) return Failure("identity_exists");
            var account = NewAccount(nextId++, challenge.Email, password!);
            byId[account.Id] = account;
            Console.WriteLine($"[account] registered {account.Email} as {account.Id}");
            return Issue(account);
        }
    }

    public object Login(string? email, string? password)
    {
        lock (gate)
        {
            Account? account = Find(email?.Trim() ?? "");
            if (account is null || password is null || !Matches(account, password)) return Failure("invalid_credentials");
            return Issue(account);
        }
    }

    public object ResetPassword(string? challengeId, string? code, string? newPassword)
    {
        lock (gate)
        {
            if (Take(challengeId, code, "reset_password", out Challenge? challenge) is { } refused) return refused;
            if (PasswordError(newPassword) is { } weak) return Failure(weak);
            if (Find(challenge!.Email) is not { } account) return Failure("account_not_found");
            account = NewAccount(account.Id, account.Email, newPassword!);
            byId[account.Id] = account;
            Revoke(account.Id);
            return Issue(account);
        }
    }

    public object CompleteEmailChange(Session session, string? challengeId, string? code)
    {
        lock (gate)
        {
            if (Take(challengeId, code, "change_email", out Challenge? challenge) is { } refused) return refused;
            if (challenge!.AccountId != session.AccountId) return Failure("identity_changed");
            if (Find(challenge.Email) is not null) return Failure("identity_exists");
            Account account = byId[session.AccountId] with { Email = challenge.Email };
            byId[account.Id] = account;
            Revoke(account.Id);
            Console.WriteLine($"[account] {account.Id} changed e-mail to {account.Email}");
            return Issue(account);
        }
    }

    /// <summary>A refresh token is used once: the pair is replaced, and an unknown one is refused.</summary>
    public object? Refresh(string? refreshToken)
    {
        if (refreshToken is null || !byRefresh.TryRemove(refreshToken, out Session? session)) return null;
        byAccess.TryRemove(session.AccessToken, out _);
        lock (gate) return byId.TryGetValue(session.AccountId, out Account? account) ? Issue(account) : null;
    }

    public void Logout(Session session)
    {
        byAccess.TryRemove(session.AccessToken, out _);
        byRefresh.TryRemove(session.RefreshToken, out _);
    }

    public Session? Authenticate(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            && byAccess.TryGetValue(header["Bearer ".Length..].Trim(), out Session? session) ? session : null;
    }

    public Account? Get(long id)
    {
        lock (gate) return byId.GetValueOrDefault(id);
    }

    private object Issue(Account account)
    {
        var session = new Session(account.Id, Token(), Token());
        byAccess[session.AccessToken] = session;
        byRefresh[session.RefreshToken] = session;
        return new { success = true, accountId = account.Id, email = account.Email, accessToken = session.AccessToken,
            refreshToken = session.RefreshToken, remainingSeconds = 0L, error = (string?)null };
    }

    private void Revoke(long accountId)
    {
        foreach (Session session in byAccess.Values.Where(session => session.AccountId == accountId))
            Logout(session);
    }

    /// <summary>A challenge is spent by its first right code; a wrong code leaves it for a retry.</summary>
    private object? Take(string? id, string? code, string purpose, out Challenge? challenge)
    {
        challenge = null;
        if (id is null || !challenges.TryGetValue(id, out Challenge? found) || found.Purpose != purpose)
            return Failure("invalid_or_expired_code");
        if (found.ExpiresAt < DateTimeOffset.UtcNow)
        {
            challenges.Remove(id);
            return Failure("verification_code_expired");
        }
        if (!string.Equals(found.Code, code?.Trim(), StringComparison.Ordinal))
            return Failure("verification_code_invalid");
        challenges.Remove(id);
        challenge = found;
        return null;
    }

    private Account? Find(string email) =>
        byId.Values.FirstOrDefault(account => account.Email.Equals(email, StringComparison.OrdinalIgnoreCase));

    private static Account NewAccount(long id, string email, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        return new Account(id, email, salt, Hash(password, salt));
    }

    private static bool Matches(Account account, string password) =>
        CryptographicOperations.FixedTimeEquals(account.PasswordHash, Hash(password, account.Salt));

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static string? PasswordError(string? password) =>
        password is null || password.Length < 8 ? "password_too_short" : password.Length > 15 ? "password_too_long" : null;

    private static bool IsEmail(string email)
    {
        int at = email.IndexOf('@');
        return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.Any(char.IsWhiteSpace);
    }

    private static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    public static object Failure(string error) =>
        new { success = false, challengeId = (string?)null, error, retryAfterSeconds = 0, remainingSeconds = 0L };
}
