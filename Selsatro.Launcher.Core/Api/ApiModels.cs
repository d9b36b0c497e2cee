using System.Text.Json.Serialization;

namespace Selsatro.Launcher.Api;

// ── контракты ответов сайта ────────────────────────────────────────────────
// Локальные, по схемам /api: только то, что лаунчер показывает.
// Остальное сервер отдаёт — мы игнорим.

/// <summary>Премиум лаунчера.</summary>
public sealed record PremiumView(int Level, IReadOnlyList<string> Packages);

/// <summary>Premium-состояние лаунчера из сессии.</summary>
public sealed record LauncherPremium(
    int Level, IReadOnlyList<string> Packages, DateTimeOffset EndsAt);

// ── привязка аккаунта ──────────────────────────────────────────────────────

/// <summary>Старт привязки: код/ссылка для входа + токен опроса.</summary>
public sealed record LinkStart(
    [property: JsonPropertyName("userCode")] string UserCode,
    [property: JsonPropertyName("verifyUrl")] string VerifyUrl,
    [property: JsonPropertyName("pollToken")] string PollToken,
    [property: JsonPropertyName("interval")] int Interval,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn);

/// <summary>Привязанный аккаунт. Сервер отдаёт displayName — маппим в Name.</summary>
public sealed record LinkedAccount(
    [property: JsonPropertyName("displayName")] string Name,
    [property: JsonPropertyName("steamId64")] string SteamId64,
    [property: JsonPropertyName("avatar")] string Avatar);

/// <summary>Пара токенов лаунчера (Account — в poll).</summary>
public sealed record TokenPair(
    [property: JsonPropertyName("accessToken")] string AccessToken,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresIn")] int ExpiresIn,
    [property: JsonPropertyName("account")] LinkedAccount? Account = null);

/// <summary>Данные профиля.</summary>
public sealed record PlayerProfile(
    string SteamId64, string Name, string? Avatar,
    RankView? Rank, ProfileStats? Stats,
    IReadOnlyList<DayPoint> History,
    IReadOnlyList<MapStat> Maps,
    PremiumView? Premium);
