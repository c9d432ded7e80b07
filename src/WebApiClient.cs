/*
 * Talks to a remote JSON-over-HTTP API on behalf of the game: registration and login, balance,
 * bank, freeze and map syncs, dashboard-queued actions, chat, online vault storage, and version
 * and connectivity checks. Most calls build an anonymous object, serialize it with
 * System.Text.Json and hand it to PostJson, which blocks on the POST and returns the raw body.
 * Callers then read a "success" flag, either into a typed response class or through JsonNode
 * lookups. Login is the only path that sets the shared module token, which PostJson attaches to
 * calls whose includeModAuth is true. The public methods log failures and return false, null,
 * empty or failed results rather than throwing, while PostJson itself rethrows to its caller.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DradeNor
{
    /// <summary>
    /// Web API client for authentication and balance sync
    /// </summary>
    public static class WebApiClient
    {
        // ============================================================================
        // CONFIGURATION
        // ============================================================================
        
        private static readonly string BASE_URL = Environment.GetEnvironmentVariable("DRADENOR_API_URL") ?? "https://dradenor.example/api/auth";
        /// <summary>
        /// Per-request timeout for PostJson: 30000 ms is 30 seconds. CheckModVersion sets its own
        /// 5-second limit, and TestConnection sets none, so it keeps HttpClient's default.
        /// </summary>
        private const int TIMEOUT_MS = 30000;
        /// <summary>
        /// Token from the last successful Login, or null when there is none. It is process-wide
        /// shared state, written by UpdateModApiToken and ClearModApiToken and read by PostJson
        /// through TryGetValidModApiToken.
        /// </summary>
        private static string _modApiToken;
        /// <summary>
        /// UTC expiry paired with _modApiToken. DateTime.MinValue is the cleared state, and
        /// TryGetValidModApiToken reads it as having no known expiry.
        /// </summary>
        private static DateTime _modApiTokenExpiresAtUtc = DateTime.MinValue;

        /// <summary>
        /// Server flag for whether map view is allowed (updated on each balance sync response).
        /// </summary>
        public static bool ServerAllowMapView { get; private set; } = true;

        // ============================================================================
        // REGISTER API
        // ============================================================================

        public class RegisterResponse
        {
            /// <summary>
            /// JsonPropertyName pins the snake_case wire names, such as user_id, to these
            /// PascalCase properties. Fields a reply omits keep their defaults of false, 0 or null.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("user_id")]
            public int UserId { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("username")]
            public string Username { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("nickname")]
            public string Nickname { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Validates, then posts the username, password, nickname and web-login flag to
        /// register.php without the module token. Username and nickname are trimmed, but the
        /// password is sent as given. A blank nickname falls back to the trimmed username, so "
        /// bob " with no nickname registers as bob/bob. Every failure, including a rethrown
        /// PostJson error, comes back as Success=false with Error text. Register never touches the
        /// stored token.
        /// </summary>
        public static RegisterResponse Register(string username, string password, string nickname = null, bool webLoginEnabled = true)
        {
            try
            {
                // Validate input
                if (string.IsNullOrWhiteSpace(username))
                {
                    DabLogger.Critical(DabLogger.LogModule.AUTH, "Username is required");
                    return new RegisterResponse { Success = false, Error = "Username is required" };
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    DabLogger.Critical(DabLogger.LogModule.AUTH, "Password is required");
                    return new RegisterResponse { Success = false, Error = "Password is required" };
                }

                // Create request payload
                var payload = new
                {
                    username = username.Trim(),
                    password = password,
                    nickname = string.IsNullOrWhiteSpace(nickname) ? username.Trim() : nickname.Trim(),
                    web_login_enabled = webLoginEnabled
                };

                var jsonPayload = JsonSerializer.Serialize(payload);
                DabLogger.Info(DabLogger.LogModule.AUTH, $"Registering user: {username}");

                // Send request
                var response = PostJson($"{BASE_URL}/register.php", jsonPayload, false);
                
                // PostJson returns the body regardless of HTTP status and throws on transport
                // failure, so this branch only sees replies whose body is genuinely empty.
                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "Empty response from server");
                    return new RegisterResponse { Success = false, Error = "Empty response from server" };
                }

                // The full response body is written to the log each time the request gets this
                // far.
                DabLogger.Info(DabLogger.LogModule.IO, $"Response: {response}");

                // Parse response
                var result = JsonSerializer.Deserialize<RegisterResponse>(response);
                
                // A non-JSON body, such as an HTML page returned with an error status, makes
                // Deserialize throw, and the catch below converts it into a failed
                // RegisterResponse.
                if (result.Success)
                {
                    DabLogger.Info(DabLogger.LogModule.AUTH, $"Registration successful! User ID: {result.UserId}");
                }
                else
                {
                    DabLogger.Critical(DabLogger.LogModule.AUTH, $"Registration failed: {result.Error}");
                }

                return result;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.AUTH, $"Registration exception: {ex.Message}", ex);
                return new RegisterResponse { Success = false, Error = $"Exception: {ex.Message}" };
            }
        }

        // ============================================================================
        // LOGIN API
        // ============================================================================

        public class LoginResponse
        {
            /// <summary>
            /// A login reply can state the token lifetime two ways, as an absolute expires-at
            /// string or as a TTL in seconds. UpdateModApiToken decides which one to use.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("user_id")]
            public int UserId { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("username")]
            public string Username { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("nickname")]
            public string Nickname { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("web_login_enabled")]
            public bool WebLoginEnabled { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("created_at")]
            public string CreatedAt { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("mod_api_token")]
            public string ModApiToken { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("mod_api_token_expires_at")]
            public string ModApiTokenExpiresAt { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("mod_api_token_ttl_seconds")]
            public int ModApiTokenTtlSeconds { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("mod_api_auth_mode")]
            public string ModApiAuthMode { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Posts credentials plus a source tag, "tool" by default, to login.php without attaching
        /// any existing token. Once a reply is parsed, the token state is always rewritten. A
        /// successful reply installs the returned token, while a failed or null reply clears it, so
        /// a rejected login also drops a previously valid session. Validation failures and
        /// exceptions return before this point and leave the token as it was.
        /// </summary>
        public static LoginResponse Login(string username, string password, string source = "tool")
        {
            try
            {
                // Validate input
                if (string.IsNullOrWhiteSpace(username))
                {
                    DabLogger.Critical(DabLogger.LogModule.AUTH, "Username is required");
                    return new LoginResponse { Success = false, Error = "Username is required" };
                }

                if (string.IsNullOrWhiteSpace(password))
                {
                    DabLogger.Critical(DabLogger.LogModule.AUTH, "Password is required");
                    return new LoginResponse { Success = false, Error = "Password is required" };
                }

                // Create request payload
                var payload = new
                {
                    username = username.Trim(),
                    password = password,
                    source = source
                };

                var jsonPayload = JsonSerializer.Serialize(payload);
                DabLogger.Info(DabLogger.LogModule.AUTH, $"Logging in user: {username}");

                // Send request
                var response = PostJson($"{BASE_URL}/login.php", jsonPayload, false);
                
                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "Empty response from server");
                    return new LoginResponse { Success = false, Error = "Empty response from server" };
                }

                // Parse response
                var result = JsonSerializer.Deserialize<LoginResponse>(response);
                
                // Deserialize returns null when the body is the JSON literal null. That case is
                // treated like a failed login, including clearing the token.
                if (result == null)
                {
                    ClearModApiToken();
                    return new LoginResponse { Success = false, Error = "Failed to parse login response" };
                }

                if (result.Success)
                {
                    // If a successful reply carries no token, UpdateModApiToken clears the state.
                    // Later data calls then go out without any auth header.
                    UpdateModApiToken(result);
                    DabLogger.Info(DabLogger.LogModule.AUTH, $"Login successful! User ID: {result.UserId}, Nickname: {result.Nickname}");
                }
                else
                {
                    ClearModApiToken();
                    DabLogger.Critical(DabLogger.LogModule.AUTH, $"Login failed: {result.Error}");
                }

                return result;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.AUTH, $"Login exception: {ex.Message}", ex);
                return new LoginResponse { Success = false, Error = $"Exception: {ex.Message}" };
            }
        }

        // ============================================================================
        // VERIFY USERNAME API
        // ============================================================================

        public class VerifyResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("exists")]
            public bool Exists { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("username")]
            public string Username { get; set; }
            
            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string Error { get; set; }
        }

        /// <summary>
        /// Asks verify.php whether a trimmed username exists, without sending the module token.
        /// Success only says the check ran; Exists carries the answer, so callers need both.
        /// </summary>
        public static VerifyResponse VerifyUsername(string username)
        {
            try
            {
                // Validate input
                if (string.IsNullOrWhiteSpace(username))
                {
                    DabLogger.Critical(DabLogger.LogModule.AUTH, "Username is required");
                    return new VerifyResponse { Success = false, Error = "Username is required" };
                }

                // Create request payload
                var payload = new
                {
                    username = username.Trim()
                };

                var jsonPayload = JsonSerializer.Serialize(payload);

                // Send request
                var response = PostJson($"{BASE_URL}/verify.php", jsonPayload, false);
                
                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "Empty response from server");
                    return new VerifyResponse { Success = false, Error = "Empty response from server" };
                }

                // Parse response
                var result = JsonSerializer.Deserialize<VerifyResponse>(response);
                
                if (result.Success)
                {
                    DabLogger.Info(DabLogger.LogModule.AUTH, $"Username '{username}' exists: {result.Exists}");
                }

                return result;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.AUTH, $"Verify exception: {ex.Message}", ex);
                return new VerifyResponse { Success = false, Error = $"Exception: {ex.Message}" };
            }
        }

        /// <summary>
        /// Resets token and expiry as a pair. It runs on failed or unparsable logins, when a login
        /// reply lacks a token, and when TryGetValidModApiToken finds the token expired.
        /// </summary>
        private static void ClearModApiToken()
        {
            _modApiToken = null;
            _modApiTokenExpiresAtUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Stores the token from a successful login and derives its UTC expiry in this order of
        /// precedence: a parseable mod_api_token_expires_at, then a positive TTL, then a 12-hour
        /// default. For example, TTL 3600 with no expiry string gives now plus one hour. A missing
        /// or blank token clears the state instead.
        /// </summary>
        private static void UpdateModApiToken(LoginResponse response)
        {
            if (response == null || !response.Success || string.IsNullOrWhiteSpace(response.ModApiToken))
            {
                ClearModApiToken();
                return;
            }

            _modApiToken = response.ModApiToken.Trim();

            // The expiry text is parsed with the invariant culture. Text without an offset is
            // taken as UTC, and text with an offset is shifted to UTC; an offset of +02:00 yields
            // a UTC time two hours earlier. Unparsable text falls through to the TTL.
            if (!string.IsNullOrWhiteSpace(response.ModApiTokenExpiresAt) &&
                DateTimeOffset.TryParse(
                    response.ModApiTokenExpiresAt,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
                    out var tokenExpiresAt))
            {
                _modApiTokenExpiresAtUtc = tokenExpiresAt.UtcDateTime;
                return;
            }

            // A TTL of 0 or below is ignored and falls through to the 12-hour default.
            if (response.ModApiTokenTtlSeconds > 0)
            {
                _modApiTokenExpiresAtUtc = DateTime.UtcNow.AddSeconds(response.ModApiTokenTtlSeconds);
                return;
            }

            // Fallback token lifetime (12h).
            _modApiTokenExpiresAtUtc = DateTime.UtcNow.AddHours(12);
        }

        /// <summary>
        /// Returns the stored token unless none is set or its expiry has passed. Expiry is checked
        /// lazily: the first call at or after the expiry instant clears the token, and later calls
        /// then fail on the null check. An expiry of DateTime.MinValue is never treated as passed.
        /// </summary>
        private static bool TryGetValidModApiToken(out string token)
        {
            token = null;

            if (string.IsNullOrWhiteSpace(_modApiToken))
            {
                return false;
            }

            if (_modApiTokenExpiresAtUtc != DateTime.MinValue && DateTime.UtcNow >= _modApiTokenExpiresAtUtc)
            {
                ClearModApiToken();
                return false;
            }

            token = _modApiToken;
            return true;
        }

        // ============================================================================
        // HELPER: HTTP POST
        // ============================================================================

        private static string PostJson(string url, string jsonPayload, bool includeModAuth = true)
        {
            // PostJson uses a new HttpClient per call and blocks the calling thread until the POST
            // completes. It returns the body text whatever the status code; a non-2xx status is
            // only logged, so callers judge failure from the body. Exceptions such as timeouts or
            // connection errors are logged and rethrown, and every caller wraps its call in a try.
            // includeModAuth defaults to true, so only the calls passing false (register, login
            // and verify) never carry a token.
            try
            {
                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMilliseconds(TIMEOUT_MS);
                    httpClient.DefaultRequestHeaders.Add("User-Agent", $"DradeNor/V1.1.0");
                    // A valid token is sent twice, as a Bearer Authorization header and as
                    // X-DAB-Mod-Token. With no token, or an expired one, neither header is added.
                    if (includeModAuth && TryGetValidModApiToken(out var token))
                    {
                        httpClient.DefaultRequestHeaders.Add("Authorization", $"Bearer {token}");
                        httpClient.DefaultRequestHeaders.Add("X-DAB-Mod-Token", token);
                    }

                    var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
                    // ConfigureAwait(false) with GetResult blocks without resuming on the caller's
                    // synchronization context. This avoids the deadlock that blocking on an
                    // awaited task from such a context can cause.
                    var response = httpClient.PostAsync(url, content).ConfigureAwait(false).GetAwaiter().GetResult();

                    var responseText = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        DabLogger.Critical(DabLogger.LogModule.IO, $"HTTP {(int)response.StatusCode}: {responseText}");
                    }

                    return responseText;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"Request failed: {ex.Message}", ex);
                throw;
            }
        }

        // ============================================================================
        // BALANCE SYNC API
        // ============================================================================

        /// <summary>
        /// Update user's portfolio balance on the web dashboard.
        /// </summary>
        public static bool UpdateBalance(int userId, float portfolioTotal, float gameBalance = 0f, bool gameAccountExists = false)
        {
            // Posts portfolio and game totals, with the module token, to update-balance.php. It
            // returns true only when the reply has success:true; an empty body, a missing or
            // non-boolean success, a non-positive user ID or an exception all give false. Any
            // parsed reply can also update ServerAllowMapView.
            try
            {
                if (userId <= 0)
                {
                    DabLogger.Critical(DabLogger.LogModule.BANK, "Invalid user ID");
                    return false;
                }

                var payload = new
                {
                    user_id = userId,
                    portfolio_total = portfolioTotal,
                    game_balance = gameBalance,
                    game_account_exists = gameAccountExists
                };

                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var response = PostJson($"{BASE_URL}/update-balance.php", jsonPayload);
                
                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "Empty response from server");
                    return false;
                }

                // The reply is read as a JsonNode instead of a typed class. A missing key yields
                // null, and ?? false turns that into failure. A success value that is not a JSON
                // boolean makes GetValue throw, which lands in the outer catch.
                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool success = result?["success"]?.GetValue<bool>() ?? false;

                if (!success)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "Unknown error";
                    DabLogger.Critical(DabLogger.LogModule.BANK, $"Portfolio sync failed: {error}");
                }

                // Parse allow_map_view from server response (left unchanged if missing)
                try
                {
                    // This runs even when success is false. A missing key keeps the previous flag.
                    // A non-boolean value throws inside this inner try and is ignored, which also
                    // keeps the previous flag and leaves the returned success unchanged.
                    var allowMapToken = result?["allow_map_view"];
                    if (allowMapToken != null)
                    {
                        ServerAllowMapView = allowMapToken.GetValue<bool>();
                    }
                }
                catch { }

                return success;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.BANK, $"Portfolio sync exception: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Update user's game balance on the web dashboard.
        /// </summary>
        public static bool UpdateGameBalance(int userId, float gameBalance, bool accountExists)
        {
            // Follows the same request and response pattern as UpdateBalance for game-only
            // figures, against update-game-balance.php. It names the flag account_exists rather
            // than game_account_exists and does not read allow_map_view.
            try
            {
                if (userId <= 0)
                {
                    DabLogger.Critical(DabLogger.LogModule.GAMES, "Invalid user ID");
                    return false;
                }

                var payload = new
                {
                    user_id = userId,
                    game_balance = gameBalance,
                    account_exists = accountExists
                };

                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var response = PostJson($"{BASE_URL}/update-game-balance.php", jsonPayload);
                
                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "Empty response from server");
                    return false;
                }

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool success = result?["success"]?.GetValue<bool>() ?? false;

                if (!success)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "Unknown error";
                    DabLogger.Critical(DabLogger.LogModule.GAMES, $"Game balance sync failed: {error}");
                }

                return success;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, $"Game balance sync exception: {ex.Message}", ex);
                return false;
            }
        }

        // ============================================================================
        // PENDING ACTIONS (send from web dashboard -> pull into game)
        // ============================================================================

        /// <summary>
        /// Fetch any pending actions queued by the web dashboard for this user.
        /// </summary>
        public static List<PendingAction> GetPendingGameActions(int userId)
        {
            // Never returns null. An invalid user, an empty body, success not true, a missing
            // actions key and any exception all give an empty list, so callers cannot tell an
            // error from an empty queue.
            try
            {
                if (userId <= 0) return new List<PendingAction>();

                var payload = new { user_id = userId };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                // String.Replace swaps every "/auth" in BASE_URL, so a base ending in /api/auth
                // becomes /api/game. A base without "/auth" is used unchanged.
                var url = BASE_URL.Replace("/auth", "/game") + "/get-pending-actions.php";
                var response = PostJson(url, jsonPayload);

                if (string.IsNullOrEmpty(response)) return new List<PendingAction>();

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                var success = result?["success"]?.GetValue<bool>() ?? false;
                if (!success) return new List<PendingAction>();

                var actionsNode = result?["actions"];
                if (actionsNode == null) return new List<PendingAction>();

                // The actions node is written back to text and deserialized into PendingAction
                // objects in a single pass. A type mismatch in any element, for example payload
                // sent as an object where a string is expected, throws, and the catch then
                // discards the whole list rather than that one entry.
                var actionsJson = actionsNode.ToJsonString();
                return System.Text.Json.JsonSerializer.Deserialize<List<PendingAction>>(actionsJson) ?? new List<PendingAction>();
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, $"Get pending actions exception: {ex.Message}", ex);
                return new List<PendingAction>();
            }
        }

        /// <summary>
        /// Typed view of one queued action, with Payload kept as a raw string. The property
        /// initializers mean fields absent from the JSON read as empty text rather than null.
        /// </summary>
        public class PendingAction
        {
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public int Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("action_type")]
            public string ActionType { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("amount")]
            public float Amount { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("created_at")]
            public string CreatedAt { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("payload")]
            public string Payload { get; set; } = "";
        }

        /// <summary>
        /// Confirm an action has been applied (or failed) by the game.
        /// </summary>
        public static bool ConfirmGameAction(int userId, int actionId, bool success, string errorMessage = null)
        {
            // Reports whether a pending action was applied by posting status "completed" or
            // "failed" to confirm-action.php under the game path. A missing errorMessage is sent
            // as JSON null. Server-side rejections and empty replies are logged at Minor level,
            // while exceptions are logged as Critical.
            try
            {
                var payload = new
                {
                    user_id = userId,
                    action_id = actionId,
                    status = success ? "completed" : "failed",
                    error = errorMessage
                };

                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var url = BASE_URL.Replace("/auth", "/game") + "/confirm-action.php";
                var response = PostJson(url, jsonPayload);

                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Minor(DabLogger.LogModule.GAMES, $"Confirm action got empty response for action {actionId}");
                    return false;
                }

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool ok = result?["success"]?.GetValue<bool>() ?? false;

                if (!ok)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "unknown";
                    DabLogger.Minor(DabLogger.LogModule.GAMES, $"Confirm action {actionId} failed: {error}");
                }

                return ok;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.GAMES, $"Confirm action exception: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Post a deal activity event to the server's global activity feed (fire-and-forget).
        /// </summary>
        public static void PostDealActivity(string drugType, float amount, float satisfaction)
        {
            // Returns silently unless BankController reports the web API as available and a
            // positive user ID. The payload itself carries no user ID.
            if (!BankController.WebApiAvailable || BankController.WebApiUserId <= 0) return;

            // Runs on a thread-pool task and returns at once, so the caller gets no result. The
            // try inside the task catches PostJson's rethrown exceptions and logs them at Minor
            // level instead of leaving a faulted task.
            Task.Run(() =>
            {
                try
                {
                    // Amount and satisfaction are rounded to two decimals before sending, so
                    // 3.14159 becomes 3.14. Math.Round works on the float widened to double.
                    var payload = new
                    {
                        drug_type = drugType,
                        amount = Math.Round(amount, 2),
                        satisfaction = Math.Round(satisfaction, 2)
                    };
                    var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                    var url = BASE_URL.Replace("/auth", "/game") + "/post-deal-activity.php";
                    PostJson(url, jsonPayload);
                }
                catch (Exception ex)
                {
                    DabLogger.Minor(DabLogger.LogModule.DEALER, $"Post deal activity failed: {ex.Message}");
                }
            });
        }

        // ============================================================================
        // FREEZE SYNC API
        // ============================================================================

        /// <summary>
        /// Push freeze status to the web dashboard so the user can see why their account is frozen.
        /// Fire-and-forget — failures are logged but don't block freeze behavior.
        /// </summary>
        public static void SyncFreezeStatus(int userId, string reason)
        {
            // Blocks the caller for the length of the POST, up to the 30-second timeout, and
            // ignores the reply body entirely. Only exceptions are logged. frozen_at is the
            // current UTC time written as year-month-day hours:minutes:seconds with no zone
            // marker.
            try
            {
                if (userId <= 0) return;

                var payload = new
                {
                    user_id = userId,
                    freeze_reason = reason,
                    frozen_at = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")
                };

                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                PostJson($"{BASE_URL}/sync-freeze-status.php", jsonPayload);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SECURITY, $"Sync freeze status exception: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Clear the freeze status on the web dashboard (account unfrozen).
        /// </summary>
        public static void ClearFreezeStatus(int userId)
        {
            try
            {
                if (userId <= 0) return;

                // Uses the same endpoint as freezing but sends explicit nulls. System.Text.Json
                // writes null members by default, so both keys appear in the JSON with null
                // values.
                var payload = new
                {
                    user_id = userId,
                    freeze_reason = (string)null,
                    frozen_at = (string)null
                };

                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                PostJson($"{BASE_URL}/sync-freeze-status.php", jsonPayload);
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.SECURITY, $"Clear freeze status exception: {ex.Message}", ex);
            }
        }

        // ============================================================================
        // BANK ACCOUNTS SYNC API
        // ============================================================================

        /// <summary>
        /// Full bank account sync - pushes all sub-accounts, loans, and recent transactions.
        /// </summary>
        public static bool SyncBankAccounts(
            int userId,
            System.Collections.Generic.List<BankSubAccount> accounts,
            BankAccountData userData,
            System.Collections.Generic.List<Loan> loans,
            System.Collections.Generic.List<Transaction> recentTransactions)
        {
            // Builds one snapshot of sub-accounts, loans, recent transactions and user metadata
            // and posts it to sync-bank-accounts.php. Null input lists become empty JSON arrays,
            // and a null userData becomes user_meta: null, so the payload always has all five
            // keys. Null string fields are replaced one by one with "" or a default name.
            try
            {
                if (userId <= 0)
                {
                    DabLogger.Critical(DabLogger.LogModule.BANK, "SyncBankAccounts: Invalid user ID");
                    return false;
                }

                // Build accounts array
                var accountsList = new System.Collections.Generic.List<object>();
                if (accounts != null)
                {
                    foreach (var acct in accounts)
                    {
                        // Only Investment and Savings get their own names. Any other
                        // BankSubAccountType value is reported as "checking".
                        string typeStr = acct.Type == BankSubAccountType.Investment ? "investment" :
                                        acct.Type == BankSubAccountType.Savings ? "savings" : "checking";
                        // linked_savings_last4 is the last four characters of the linked number
                        // when it has at least four; 1234567890 gives 7890. A null number compares
                        // as false through the ?. operator, so null and shorter numbers give "".
                        // The full linked number is also sent.
                        accountsList.Add(new
                        {
                            name = acct.FriendlyName ?? "Account",
                            type = typeStr,
                            account_number = acct.AccountNumber ?? "",
                            last4 = acct.Last4,
                            routing_number = acct.RoutingNumber ?? "",
                            balance = Math.Round(acct.Balance, 2),
                            overdraft_enabled = acct.OverdraftProtectionEnabled,
                            linked_savings_last4 = acct.LinkedSavingsAccountNumber?.Length >= 4
                                ? acct.LinkedSavingsAccountNumber.Substring(acct.LinkedSavingsAccountNumber.Length - 4) : "",
                            linked_savings_full = acct.LinkedSavingsAccountNumber ?? "",
                            has_savings_goal = acct.HasSavingsGoal,
                            savings_goal = Math.Round(acct.SavingsGoal, 2),
                            goal_name = acct.GoalName ?? "",
                            goal_deadline = acct.GoalDeadline ?? "",
                            last_investment_update = acct.LastInvestmentUpdate ?? ""
                        });
                    }
                }

                // Build loans array
                var loansList = new System.Collections.Generic.List<object>();
                if (loans != null)
                {
                    foreach (var loan in loans)
                    {
                        // Interest rate keeps four decimals, while the money fields keep two.
                        loansList.Add(new
                        {
                            loan_id = loan.LoanId ?? "",
                            principal = Math.Round(loan.PrincipalAmount, 2),
                            remaining = Math.Round(loan.RemainingBalance, 2),
                            interest_rate = Math.Round(loan.InterestRate, 4),
                            date_taken = loan.DateTaken ?? "",
                            next_payment = loan.NextPaymentDue ?? "",
                            payments_remaining = loan.PaymentsRemaining,
                            total_payments = loan.TotalPayments,
                            payment_amount = Math.Round(loan.PaymentAmount, 2),
                            is_late = loan.IsLate
                        });
                    }
                }

                // Build transactions array
                var txList = new System.Collections.Generic.List<object>();
                if (recentTransactions != null)
                {
                    foreach (var tx in recentTransactions)
                    {
                        // The related account is cut to its last four characters by the same rule
                        // as linked savings: empty, null or shorter values give "".
                        string relatedLast4 = "";
                        if (!string.IsNullOrEmpty(tx.RelatedAccountNumber) && tx.RelatedAccountNumber.Length >= 4)
                            relatedLast4 = tx.RelatedAccountNumber.Substring(tx.RelatedAccountNumber.Length - 4);

                        txList.Add(new
                        {
                            transaction_id = tx.TransactionId ?? "",
                            owner_account_last4 = tx.OwnerAccountLast4 ?? "",
                            timestamp = tx.Timestamp ?? "",
                            type = tx.Type ?? "",
                            amount = Math.Round(tx.Amount, 2),
                            balance_after = Math.Round(tx.BalanceAfter, 2),
                            description = tx.Description ?? "",
                            related_account_last4 = relatedLast4,
                            shop_name = tx.ShopName ?? "",
                            shop_code = tx.ShopCode ?? "",
                            items_list = tx.ItemsList ?? "",
                            total_items = tx.TotalItems,
                            payment_method = tx.PaymentMethod ?? ""
                        });
                    }
                }

                // Build user metadata
                object userMeta = null;
                if (userData != null)
                {
                    // user_meta is present only when userData is non-null; a missing nickname is
                    // sent as "My Account".
                    userMeta = new
                    {
                        account_nickname = userData.AccountNickname ?? "My Account",
                        credit_score = userData.CreditScore,
                        two_factor_enabled = userData.TwoFactorEnabled,
                        two_factor_threshold = Math.Round(userData.TwoFactorThreshold, 2),
                        created = userData.Created ?? ""
                    };
                }

                var payload = new
                {
                    user_id = userId,
                    accounts = accountsList,
                    loans = loansList,
                    transactions = txList,
                    user_meta = userMeta
                };

                string jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                string response = PostJson($"{BASE_URL}/sync-bank-accounts.php", jsonPayload);

                if (string.IsNullOrEmpty(response))
                {
                    DabLogger.Critical(DabLogger.LogModule.IO, "SyncBankAccounts: Empty response from server");
                    return false;
                }

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool success = result?["success"]?.GetValue<bool>() ?? false;

                if (!success)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "Unknown error";
                    DabLogger.Critical(DabLogger.LogModule.BANK, $"Bank accounts sync failed: {error}");
                }

                return success;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.BANK, $"SyncBankAccounts exception: {ex.Message}", ex);
                return false;
            }
        }

        // ============================================================================
        // CHAT API
        // ============================================================================

        public class ChatSendResponse
        {
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("message_id")]
            public long MessageId { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string Error { get; set; }
        }

        public class ChatMessagesResponse
        {
            /// <summary>
            /// Messages stays null when the reply has no messages key, so check it before iterating
            /// even when Success is true.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("success")]
            public bool Success { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("messages")]
            public System.Collections.Generic.List<ChatMessageData> Messages { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("error")]
            public string Error { get; set; }
        }

        public class ChatMessageData
        {
            /// <summary>
            /// String properties default to "" so absent fields do not surface as null, while an
            /// explicit JSON null still sets null.
            /// </summary>
            [System.Text.Json.Serialization.JsonPropertyName("id")]
            public long Id { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("user_id")]
            public int UserId { get; set; }

            [System.Text.Json.Serialization.JsonPropertyName("username")]
            public string Username { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("message")]
            public string Message { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("source")]
            public string Source { get; set; } = "";

            [System.Text.Json.Serialization.JsonPropertyName("created_at")]
            public string CreatedAt { get; set; } = "";
        }

        /// <summary>
        /// Rejects a non-positive user ID or a blank username or message without sending anything.
        /// Otherwise it trims both strings and posts to the chat path, formed by replacing "/auth"
        /// with "/chat". A JSON null body maps to "Parse error", and exceptions return their
        /// message in Error.
        /// </summary>
        public static ChatSendResponse SendChatMessage(int userId, string username, string message)
        {
            try
            {
                if (userId <= 0 || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(message))
                    return new ChatSendResponse { Success = false, Error = "Invalid parameters" };

                var payload = new { user_id = userId, username = username.Trim(), message = message.Trim() };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var url = BASE_URL.Replace("/auth", "/chat") + "/send-message.php";
                var response = PostJson(url, jsonPayload);

                if (string.IsNullOrEmpty(response))
                    return new ChatSendResponse { Success = false, Error = "Empty response" };

                var result = System.Text.Json.JsonSerializer.Deserialize<ChatSendResponse>(response);
                return result ?? new ChatSendResponse { Success = false, Error = "Parse error" };
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"SendChatMessage exception: {ex.Message}", ex);
                return new ChatSendResponse { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Posts the user ID and since_id (default 0) to get-messages.php and returns the typed
        /// reply. since_id is passed through unchanged; the method does no filtering of its own.
        /// </summary>
        public static ChatMessagesResponse GetChatMessages(int userId, long sinceId = 0)
        {
            try
            {
                if (userId <= 0)
                    return new ChatMessagesResponse { Success = false, Error = "Invalid user ID" };

                var payload = new { user_id = userId, since_id = sinceId };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var url = BASE_URL.Replace("/auth", "/chat") + "/get-messages.php";
                var response = PostJson(url, jsonPayload);

                if (string.IsNullOrEmpty(response))
                    return new ChatMessagesResponse { Success = false, Error = "Empty response" };

                var result = System.Text.Json.JsonSerializer.Deserialize<ChatMessagesResponse>(response);
                return result ?? new ChatMessagesResponse { Success = false, Error = "Parse error" };
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"GetChatMessages exception: {ex.Message}", ex);
                return new ChatMessagesResponse { Success = false, Error = ex.Message };
            }
        }

        // ============================================================================
        // MAP VIEW SYNC API
        // ============================================================================

        /// <summary>
        /// Sync player map positions and NPC territory data to the website.
        /// mapStateJson is the full map_state JSON string.
        /// </summary>
        public static bool SyncMapViewData(int userId, string mapStateJson)
        {
            // mapStateJson is embedded as a JSON string value, not as a nested object, so it
            // arrives escaped inside the outer payload. The URL is BASE_URL itself rather than a
            // derived game or chat path. Any failure, including an empty state string, gives
            // false, and exceptions are logged only at Minor level.
            try
            {
                if (userId <= 0 || string.IsNullOrEmpty(mapStateJson)) return false;

                var payload = new { user_id = userId, map_state = mapStateJson };
                var payloadJson = System.Text.Json.JsonSerializer.Serialize(payload);
                var url = BASE_URL + "/sync-map-view.php";
                var response = PostJson(url, payloadJson);

                if (string.IsNullOrEmpty(response)) return false;
                var doc = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                return doc?["success"]?.GetValue<bool>() ?? false;
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.BANK, $"Map view sync failed: {ex.Message}");
                return false;
            }
        }

        // ============================================================================
        // VERSION CHECK API
        // ============================================================================

        /// <summary>
        /// Check if the mod version is compatible with the server.
        /// Non-blocking — logs warning if outdated but won't prevent play.
        /// </summary>
        public static ModVersionInfo CheckModVersion()
        {
            // Derives the version endpoint by swapping "/api/auth" for
            // "/api/public/mod-version.php", then sends a GET without the module token. It returns
            // a ModVersionInfo only when the body parses and success is true. Non-JSON bodies, a
            // missing or non-boolean success, and timeouts are logged at Minor level and give
            // null. The version is fetched and logged here; nothing in this method compares it.
            try
            {
                var apiBase = BASE_URL.Replace("/api/auth", "/api/public/mod-version.php");
                using (var httpClient = new HttpClient())
                {
                    // The 5-second timeout keeps a slow version endpoint from holding the caller
                    // for the 30 seconds PostJson allows.
                    httpClient.Timeout = TimeSpan.FromSeconds(5);
                    httpClient.DefaultRequestHeaders.Add("User-Agent", $"DradeNor/V1.1.0");

                    var request = new HttpRequestMessage(HttpMethod.Get, apiBase);
                    var response = httpClient.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
                    var responseText = response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();

                    var doc = System.Text.Json.JsonDocument.Parse(responseText);
                    if (doc.RootElement.TryGetProperty("success", out var success) && success.GetBoolean())
                    {
                        var info = new ModVersionInfo();
                        // A missing required_version or update_url leaves that property at its
                        // default, so a returned object may still have no version.
                        if (doc.RootElement.TryGetProperty("required_version", out var reqVer))
                        {
                            info.RequiredVersion = reqVer.GetString();
                            DabLogger.Info(DabLogger.LogModule.INIT, "Server required mod version: " + info.RequiredVersion);
                        }
                        if (doc.RootElement.TryGetProperty("update_url", out var updateUrl))
                        {
                            info.UpdateUrl = updateUrl.GetString();
                        }
                        return info;
                    }
                }
            }
            catch (Exception ex)
            {
                DabLogger.Minor(DabLogger.LogModule.INIT, $"Version check failed (non-blocking): {ex.Message}");
            }
            return null;
        }

        // ── Online Vault API ──

        public class OnlineVaultGetResult
        {
            /// <summary>
            /// Filled by hand from JsonNode in GetOnlineVaultItems, so it needs no JsonPropertyName
            /// attributes. The list and upgrade members start non-null, so callers can iterate them
            /// even when the server omits those sections.
            /// </summary>
            public bool Success { get; set; }
            public int VaultId { get; set; }
            public string VaultName { get; set; }
            public List<OnlineVaultSummary> AllVaults { get; set; } = new List<OnlineVaultSummary>();
            public List<OnlineVaultItem> Items { get; set; } = new List<OnlineVaultItem>();
            public OnlineVaultUpgradeState Upgrades { get; set; } = new OnlineVaultUpgradeState();
            /// <summary>
            /// MaxSlots and MaxStack stay 0 when the reply has no limits section. The 10 and 20
            /// defaults apply only when limits is present but lacks the key.
            /// </summary>
            public int MaxSlots { get; set; }
            public int MaxStack { get; set; }
            public string Error { get; set; }
        }

        public class OnlineVaultSummary
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Icon { get; set; }
            public string Color { get; set; }
            public bool IsDefault { get; set; }
            public int ItemCount { get; set; }
        }

        public class OnlineVaultWithdrawResult
        {
            /// <summary>
            /// SerializedData holds whatever the server returned for the withdrawn stack, and is
            /// null when the reply lacks it.
            /// </summary>
            public bool Success { get; set; }
            public string SerializedData { get; set; }
            public int QuantityWithdrawn { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Get items from a player's online vault. Pass vaultId=0 for backwards compatible default vault.
        /// </summary>
        public static OnlineVaultGetResult GetOnlineVaultItems(int userId, int vaultId = 0)
        {
            // A vaultId of 0 or below leaves vault_id out of the request entirely. Success=false
            // is returned for an invalid user, an empty body, success not exactly true, and
            // exceptions; for exceptions, Error holds the exception message.
            try
            {
                if (userId <= 0)
                    return new OnlineVaultGetResult { Success = false, Error = "Invalid user ID" };

                // Casting to object lets the two anonymous shapes share one variable, so the
                // default vault is requested with no vault_id key rather than vault_id 0.
                var payload = vaultId > 0
                    ? (object)new { user_id = userId, vault_id = vaultId }
                    : (object)new { user_id = userId };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var response = PostJson($"{BASE_URL}/get-online-vault.php", jsonPayload);
                if (string.IsNullOrEmpty(response))
                    return new OnlineVaultGetResult { Success = false, Error = "Empty response" };

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                // Comparing with != true also rejects a missing or null success key, because the
                // nullable comparison is false for null.
                if (result?["success"]?.GetValue<bool>() != true)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "Unknown error";
                    return new OnlineVaultGetResult { Success = false, Error = error };
                }

                var getResult = new OnlineVaultGetResult { Success = true };
                getResult.VaultId = result?["vault_id"]?.GetValue<int>() ?? 0;
                getResult.VaultName = result?["vault_name"]?.GetValue<string>() ?? "";

                // Parse all vaults
                var allVaultsNode = result?["all_vaults"];
                if (allVaultsNode != null)
                {
                    // AsArray throws if all_vaults is not a JSON array, which aborts the whole
                    // call through the catch. Null elements are skipped, and missing fields get
                    // defaults such as icon "vault" and is_default false.
                    foreach (var vn in allVaultsNode.AsArray())
                    {
                        if (vn == null) continue;
                        getResult.AllVaults.Add(new OnlineVaultSummary
                        {
                            Id = vn["id"]?.GetValue<int>() ?? 0,
                            Name = vn["name"]?.GetValue<string>() ?? "",
                            Icon = vn["icon"]?.GetValue<string>() ?? "vault",
                            Color = vn["color"]?.GetValue<string>() ?? "#09d6b6",
                            IsDefault = vn["is_default"]?.GetValue<bool>() ?? false,
                            ItemCount = vn["item_count"]?.GetValue<int>() ?? 0
                        });
                    }
                }

                var itemsNode = result?["items"];
                if (itemsNode != null)
                {
                    var items = new List<OnlineVaultItem>();
                    foreach (var node in itemsNode.AsArray())
                    {
                        if (node == null) continue;
                        // Favorite and locked are read as integers, and only 1 counts as true; for
                        // example, is_locked 2 gives false. A JSON true or false here makes
                        // GetValue<int> throw and fails the whole request. Weight and estimated
                        // value are read as double and narrowed to float.
                        var item = new OnlineVaultItem
                        {
                            StackId = node["stack_id"]?.GetValue<string>() ?? "",
                            ItemID = node["item_id"]?.GetValue<string>() ?? "",
                            Quantity = node["quantity"]?.GetValue<int>() ?? 0,
                            SerializedData = node["serialized_data"]?.GetValue<string>() ?? "",
                            Weight = (float)(node["weight"]?.GetValue<double>() ?? 0),
                            PackagingID = node["packaging_id"]?.GetValue<string>(),
                            PackagingName = node["packaging_name"]?.GetValue<string>(),
                            DrugType = node["drug_type"]?.GetValue<string>(),
                            EstimatedValue = (float)(node["estimated_value"]?.GetValue<double>() ?? 0),
                            IsFavorite = (node["is_favorite"]?.GetValue<int>() ?? 0) == 1,
                            IsLocked = (node["is_locked"]?.GetValue<int>() ?? 0) == 1,
                            DepositedAt = node["deposited_at"]?.GetValue<string>() ?? "",
                            IconBase64 = node["icon_base64"]?.GetValue<string>()
                        };
                        // Parse properties
                        var propsNode = node["properties"];
                        if (propsNode != null)
                        {
                            try
                            {
                                // Properties may arrive as a JSON array or as a string holding an
                                // array, which is the form DepositToOnlineVault sends. ToString
                                // gives array JSON for the first and the raw text for a string
                                // value, so both deserialize. Unparsable text falls back to an
                                // empty list for this item only.
                                var propsStr = propsNode.ToString();
                                if (!string.IsNullOrEmpty(propsStr) && propsStr != "null")
                                    item.Properties = System.Text.Json.JsonSerializer.Deserialize<List<string>>(propsStr) ?? new List<string>();
                            }
                            catch { item.Properties = new List<string>(); }
                        }
                        items.Add(item);
                    }
                    getResult.Items = items;
                }

                var upgradesNode = result?["upgrades"];
                if (upgradesNode != null)
                {
                    // Missing tiers become 0. Without an upgrades section, the default
                    // OnlineVaultUpgradeState from the initializer remains.
                    getResult.Upgrades = new OnlineVaultUpgradeState
                    {
                        SlotTier = upgradesNode["slot_tier"]?.GetValue<int>() ?? 0,
                        StackTier = upgradesNode["stack_tier"]?.GetValue<int>() ?? 0
                    };
                }

                var limitsNode = result?["limits"];
                if (limitsNode != null)
                {
                    getResult.MaxSlots = limitsNode["max_slots"]?.GetValue<int>() ?? 10;
                    getResult.MaxStack = limitsNode["max_stack"]?.GetValue<int>() ?? 20;
                }

                return getResult;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"GetOnlineVaultItems exception: {ex.Message}", ex);
                return new OnlineVaultGetResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Deposit vault items to online vault. Pass vaultId=0 for default vault.
        /// </summary>
        public static bool DepositToOnlineVault(int userId, List<OnlineVaultItem> items, int vaultId = 0)
        {
            // Needs a positive user ID and at least one item; otherwise it returns false without a
            // request. Each item is flattened to snake_case fields. Properties is serialized into
            // a JSON string (null when absent) and the two flags are sent as 1 or 0, matching what
            // GetOnlineVaultItems reads back.
            try
            {
                if (userId <= 0 || items == null || items.Count == 0) return false;

                var itemsList = new List<object>();
                foreach (var item in items)
                {
                    itemsList.Add(new
                    {
                        stack_id = item.StackId,
                        item_id = item.ItemID,
                        quantity = item.Quantity,
                        serialized_data = item.SerializedData,
                        weight = item.Weight,
                        packaging_id = item.PackagingID,
                        packaging_name = item.PackagingName,
                        drug_type = item.DrugType,
                        properties = item.Properties != null ? System.Text.Json.JsonSerializer.Serialize(item.Properties) : null,
                        estimated_value = item.EstimatedValue,
                        is_favorite = item.IsFavorite ? 1 : 0,
                        is_locked = item.IsLocked ? 1 : 0,
                        icon_base64 = item.IconBase64
                    });
                }

                var payload = vaultId > 0
                    ? (object)new { user_id = userId, vault_id = vaultId, items = itemsList }
                    : (object)new { user_id = userId, items = itemsList };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var response = PostJson($"{BASE_URL}/online-vault-deposit.php", jsonPayload);
                if (string.IsNullOrEmpty(response)) return false;

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool success = result?["success"]?.GetValue<bool>() ?? false;
                if (!success)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "Unknown error";
                    DabLogger.Critical(DabLogger.LogModule.VAULT, $"Online vault deposit failed: {error}");
                }
                return success;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"DepositToOnlineVault exception: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Withdraw item from online vault. Client does NOT specify serialized_data.
        /// The server returns the original serialized_data.
        /// </summary>
        public static OnlineVaultWithdrawResult WithdrawFromOnlineVault(int userId, string stackId, int quantity)
        {
            // The request names only the stack, the quantity and confirm:true; the item data comes
            // back from the server in serialized_data. The reply is copied into the result even
            // when success is false, so Error carries the server's message. QuantityWithdrawn is 0
            // when absent.
            try
            {
                if (userId <= 0 || string.IsNullOrEmpty(stackId) || quantity <= 0)
                    return new OnlineVaultWithdrawResult { Success = false, Error = "Invalid parameters" };

                var payload = new { user_id = userId, stack_id = stackId, quantity = quantity, confirm = true };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                // The withdraw API is under game/ not auth/
                var url = BASE_URL.Replace("/auth", "/game") + "/online-vault-withdraw-direct.php";
                var response = PostJson(url, jsonPayload);
                if (string.IsNullOrEmpty(response))
                    return new OnlineVaultWithdrawResult { Success = false, Error = "Empty response" };

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool success = result?["success"]?.GetValue<bool>() ?? false;
                var wr = new OnlineVaultWithdrawResult
                {
                    Success = success,
                    SerializedData = result?["serialized_data"]?.GetValue<string>(),
                    QuantityWithdrawn = result?["quantity_withdrawn"]?.GetValue<int>() ?? 0,
                    Error = result?["error"]?.GetValue<string>()
                };
                if (!success)
                {
                    DabLogger.Critical(DabLogger.LogModule.VAULT, $"Online vault withdraw failed: {wr.Error}");
                }
                return wr;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"WithdrawFromOnlineVault exception: {ex.Message}", ex);
                return new OnlineVaultWithdrawResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Sync current upgrade tier state to web API. Pass vaultId=0 for default vault.
        /// </summary>
        public static bool SyncOnlineVaultUpgrades(int userId, OnlineVaultUpgradeState state, int vaultId = 0)
        {
            try
            {
                // Posts slot and stack tiers, adding vault_id only for a positive vaultId. A null
                // state or non-positive user ID returns false without a request.
                if (userId <= 0 || state == null) return false;

                object payload = vaultId > 0
                    ? (object)new { user_id = userId, vault_id = vaultId, slot_tier = state.SlotTier, stack_tier = state.StackTier }
                    : (object)new { user_id = userId, slot_tier = state.SlotTier, stack_tier = state.StackTier };
                var jsonPayload = System.Text.Json.JsonSerializer.Serialize(payload);
                var response = PostJson($"{BASE_URL}/sync-online-vault-upgrades.php", jsonPayload);
                if (string.IsNullOrEmpty(response)) return false;

                var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.Nodes.JsonNode>(response);
                bool success = result?["success"]?.GetValue<bool>() ?? false;
                if (!success)
                {
                    string error = result?["error"]?.GetValue<string>() ?? "Unknown error";
                    DabLogger.Critical(DabLogger.LogModule.VAULT, $"Online vault upgrade sync failed: {error}");
                }
                return success;
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.VAULT, $"SyncOnlineVaultUpgrades exception: {ex.Message}", ex);
                return false;
            }
        }

        // ============================================================================
        // TEST CONNECTION
        // ============================================================================

        public static bool TestConnection()
        {
            // Sends a GET to the site root, obtained by removing "/api/auth" from BASE_URL,
            // without the module token. Any HTTP response, whatever its status, counts as
            // reachable and returns true. Only an exception, such as a DNS, connection or timeout
            // failure, returns false. No timeout is set, so HttpClient's default applies.
            try
            {
                DabLogger.Info(DabLogger.LogModule.IO, "Testing connection to API...");
                
                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", $"DradeNor/V1.1.0");
                    var request = new HttpRequestMessage(HttpMethod.Get, $"{BASE_URL.Replace("/api/auth", "")}");
                    httpClient.SendAsync(request).ConfigureAwait(false).GetAwaiter().GetResult();
                    
                    DabLogger.Info(DabLogger.LogModule.IO, "Connection successful!");
                    
                    return true;
                }
            }
            catch (Exception ex)
            {
                DabLogger.Critical(DabLogger.LogModule.IO, $"Connection failed: {ex.Message}", ex);
                return false;
            }
        }
    }
}
