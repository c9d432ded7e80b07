// Stand-in for the outside servers the mod calls: its web API (WebApiClient: /api/auth, /api/game,
// /api/chat, /api/public), the crypto price API (CryptoAPI: /data/pricemulti) and the projector's
// video catalog (VideoSearchHelper: /video, routes in /tmp/video-api.md). Loopback only.
//
//   dotnet run --project stubs/WebService -- [--port 8787] [--data FILE]
//   mod settings: DRADENOR_API_URL=http://127.0.0.1:8787/api/auth
//                 DRADENOR_PRICES_URL=http://127.0.0.1:8787/data/pricemulti
//                 DRADENOR_VIDEO_URL=http://127.0.0.1:8787/video
//
// State is one JSON file (default: a working copy of the sample data.json in the temp folder; a
// --data FILE that does not exist is created from the sample). It is loaded at start, saved on
// every change, and read again when someone else rewrites it, so a person or a test can edit it
// while the server runs. Top-level keys:
//   required_version, update_url   answered by GET /api/public/mod-version.php ("" = none)
//   allow_map_view                 answered by auth/update-balance.php
//   token_ttl_seconds              lifetime of a login token (default 43200)
//   prices {"BTC": 65000.5, ...}   answered by /data/pricemulti
//   vault_tiers {"max_slots":[...], "max_stack":[...]}   online vault limits by upgrade tier
//   users [...]                    written by the server (password kept as salt + PBKDF2 hash)
//   chat_messages, deal_activity   written by the server
//   video {"media_dir", "categories":[{"name","ids":[...]}], "titles":[...]}   the catalog
//   pending_actions [...]          queued by a person or test, one object each:
//     {"id": 1, "user_id": 1, "action_type": "cash_out", "amount": 250.0,
//      "payload": {} or "json text", "status": "pending", "created_at": "2025-01-01 12:00:00"}
//   action_type: create_account | cash_out (amount) | restore_accounts (payload left empty: built
//   from the accounts and loans last synced) | online_bank_deposit / online_bank_withdraw (amount,
//   payload {"game_account_last4":"1234"}) | change_password (payload {"new_password":"..."}; on
//   completion it becomes the web password too, stored hashed) | online_vault_withdraw (payload
//   {"stack_id":"...","quantity":N}; the server adds item_id, serialized_data and vault_id from the
//   vault and takes the stack out when the game confirms it). confirm-action.php sets "status" to
//   "completed" or "failed" (with "error"); only "pending" actions are sent to the game.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

/// <summary>
/// Handles each request on a thread-pool thread, but one lock around the reload check and the
/// routing means only one handler at a time reads or changes the shared JSON object S, and every
/// change is written back through a temporary file that then replaces the state file. Route answers
/// the root, version, price and video paths first. Under /api/ it requires POST with a JSON object
/// body, lets register, login and verify through without a token, and checks every other route
/// against login tokens kept only in memory, so a restart drops every session. Pending actions are
/// shaped for the game each time they are fetched, and confirming one applies password changes and
/// vault withdrawals to the stored user.
/// </summary>
static class Program
{
    static readonly object Gate = new object();
    static readonly Dictionary<string, (int UserId, DateTime ExpiresUtc)> Tokens = new Dictionary<string, (int, DateTime)>();
    static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { Encoder = Compact.Encoder, WriteIndented = true };
    static JsonObject S;
    static string DataPath;
    static DateTime DataStamp;

    static int Main(string[] args)
    {
        int port = 8787;
        string sample = Path.Combine(AppContext.BaseDirectory, "data.json");
        DataPath = Path.Combine(Path.GetTempPath(), "dradenor-webservice-data.json");
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--port") port = int.Parse(args[i + 1]);
            else if (args[i] == "--data") DataPath = Path.GetFullPath(args[i + 1]);
            else { Console.Error.WriteLine("usage: WebService [--port N] [--data FILE]"); return 2; }
        }
        if (!File.Exists(DataPath)) File.Copy(sample, DataPath);
        Load();

        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"DradeNor web service stand-in on http://127.0.0.1:{port}/ (data: {DataPath})");
        while (true)
        {
            var ctx = listener.GetContext();
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    // ---------------------------------------------------------------- state file

    static void Load()
    {
        S = JsonNode.Parse(File.ReadAllText(DataPath))?.AsObject() ?? new JsonObject();
        DataStamp = File.GetLastWriteTimeUtc(DataPath);
    }

    static void Save()
    {
        var tmp = DataPath + ".tmp";
        File.WriteAllText(tmp, S.ToJsonString(Indented));
        File.Move(tmp, DataPath, true);
        DataStamp = File.GetLastWriteTimeUtc(DataPath);
    }

    static JsonArray List(JsonObject o, string key)
    {
        if (o[key] is JsonArray a) return a;
        a = new JsonArray();
        o[key] = a;
        return a;
    }

    static string Text(JsonNode v) => v == null ? null : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();

    static string Str(JsonNode n, string key, string dflt = "") => Text(n?[key]) ?? dflt;

    static double Num(JsonNode n, string key, double dflt = 0) =>
        n?[key] != null && double.TryParse(Str(n, key), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : dflt;

    static bool Bool(JsonNode n, string key, bool dflt)
    {
        var v = n?[key];
        if (v == null) return dflt;
        var kind = v.GetValueKind();
        if (kind == JsonValueKind.True || kind == JsonValueKind.False) return v.GetValue<bool>();
        return Num(n, key) != 0;
    }

    static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");

    static int NextId(JsonArray list) => list.Select(x => (int)Num(x, "id")).DefaultIfEmpty(0).Max() + 1;

    static JsonObject FindUser(int id) => List(S, "users").OfType<JsonObject>().FirstOrDefault(u => (int)Num(u, "id") == id);

    // ---------------------------------------------------------------- http

    class Reply
    {
        public int Status = 200;
        public JsonNode Body;
        public byte[] Bytes;
        public string ContentType = "application/json; charset=utf-8";
    }

    static Reply Ok(JsonObject body) { body["success"] = true; return new Reply { Body = body }; }
    static Reply Fail(int status, string error) => new Reply { Status = status, Body = new JsonObject { ["success"] = false, ["error"] = error } };

    static void Handle(HttpListenerContext ctx)
    {
        Reply reply;
        try
        {
            lock (Gate)
            {
                if (File.Exists(DataPath) && File.GetLastWriteTimeUtc(DataPath) != DataStamp) Load();
                reply = Route(ctx.Request);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex);
            reply = Fail(500, ex.Message);
        }
        Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {reply.Status}");
        try
        {
            var bytes = reply.Bytes ?? Encoding.UTF8.GetBytes(reply.Body.ToJsonString(Compact));
            ctx.Response.StatusCode = reply.Status;
            ctx.Response.ContentType = reply.ContentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
        catch (Exception ex) { Console.Error.WriteLine("write failed: " + ex.Message); }
    }

    static Reply Route(HttpListenerRequest req)
    {
        string path = req.Url.AbsolutePath.TrimEnd('/');
        string origin = req.Url.GetLeftPart(UriPartial.Authority);
        if (path == "") return Ok(new JsonObject { ["service"] = "DradeNor web service stand-in" });
        if (path == "/api/public/mod-version.php")
            return Ok(new JsonObject { ["required_version"] = Str(S, "required_version"), ["update_url"] = Str(S, "update_url") });
        if (path == "/data/pricemulti") return Prices(req.QueryString["fsyms"]);
        if (path.StartsWith("/video/")) return Video(path.Substring(7), req, origin);
        if (!path.StartsWith("/api/")) return Fail(404, "Not found");
        if (req.HttpMethod != "POST") return Fail(405, "POST required");

        JsonObject body;
        try
        {
            using var reader = new StreamReader(req.InputStream, Encoding.UTF8);
            var text = reader.ReadToEnd();
            body = (string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text)) as JsonObject;
        }
        catch (JsonException) { body = null; }
        if (body == null) return Fail(400, "Invalid JSON");

        switch (path)
        {
            case "/api/auth/register.php": return Register(body);
            case "/api/auth/login.php": return Login(body);
            case "/api/auth/verify.php":
                {
                    string name = Str(body, "username").Trim();
                    if (name == "") return Fail(400, "Username is required");
                    return Ok(new JsonObject { ["exists"] = FindByName(name) != null, ["username"] = name });
                }
        }

        // Every other route needs a valid token; the token names the user.
        string token = req.Headers["X-DAB-Mod-Token"];
        string auth = req.Headers["Authorization"];
        if (string.IsNullOrEmpty(token) && auth != null && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            token = auth.Substring(7).Trim();
        if (string.IsNullOrEmpty(token) || !Tokens.TryGetValue(token, out var session)) return Fail(401, "Missing or invalid token");
        if (DateTime.UtcNow >= session.ExpiresUtc) { Tokens.Remove(token); return Fail(401, "Token expired"); }
        var user = FindUser(session.UserId);
        if (user == null) return Fail(401, "Unknown user");
        if (body["user_id"] != null && (int)Num(body, "user_id") != session.UserId) return Fail(403, "Token does not match user_id");

        switch (path)
        {
            case "/api/auth/update-balance.php":
                user["portfolio_total"] = Num(body, "portfolio_total");
                user["game_balance"] = Num(body, "game_balance");
                user["game_account_exists"] = Bool(body, "game_account_exists", false);
                Save();
                return Ok(new JsonObject { ["allow_map_view"] = Bool(S, "allow_map_view", true) });
            case "/api/auth/update-game-balance.php":
                user["game_balance"] = Num(body, "game_balance");
                user["game_account_exists"] = Bool(body, "account_exists", false);
                Save();
                return Ok(new JsonObject());
            case "/api/auth/sync-bank-accounts.php":
                foreach (var key in new[] { "accounts", "loans", "transactions", "user_meta" })
                    user[key] = body[key]?.DeepClone();
                user["accounts_synced_at"] = Now();
                Save();
                return Ok(new JsonObject { ["accounts_synced"] = (body["accounts"] as JsonArray)?.Count ?? 0 });
            case "/api/auth/sync-freeze-status.php":
                user["freeze_reason"] = body["freeze_reason"]?.DeepClone();
                user["frozen_at"] = body["frozen_at"]?.DeepClone();
                Save();
                return Ok(new JsonObject());
            case "/api/auth/sync-map-view.php":
                user["map_state"] = Str(body, "map_state");
                Save();
                return Ok(new JsonObject());
            case "/api/game/get-pending-actions.php": return PendingActions(user);
            case "/api/game/confirm-action.php": return ConfirmAction(user, body);
            case "/api/game/post-deal-activity.php":
                {
                    var feed = List(S, "deal_activity");
                    feed.Add(new JsonObject
                    {
                        ["user_id"] = Num(user, "id"), ["drug_type"] = Str(body, "drug_type"),
                        ["amount"] = Num(body, "amount"), ["satisfaction"] = Num(body, "satisfaction"), ["created_at"] = Now()
                    });
                    while (feed.Count > 200) feed.RemoveAt(0);
                    Save();
                    return Ok(new JsonObject());
                }
            case "/api/chat/send-message.php":
                {
                    string message = Str(body, "message").Trim();
                    if (message == "") return Fail(400, "Message is required");
                    var chat = List(S, "chat_messages");
                    int id = NextId(chat);
                    string name = Str(body, "username").Trim();
                    chat.Add(new JsonObject
                    {
                        ["id"] = id, ["user_id"] = Num(user, "id"), ["username"] = name == "" ? Str(user, "nickname") : name,
                        ["message"] = message, ["source"] = "game", ["created_at"] = Now()
                    });
                    Save();
                    return Ok(new JsonObject { ["message_id"] = id });
                }
            case "/api/chat/get-messages.php":
                {
                    long since = (long)Num(body, "since_id");
                    var list = new JsonArray();
                    foreach (var m in List(S, "chat_messages").Where(m => Num(m, "id") > since).TakeLast(100)) list.Add(m.DeepClone());
                    return Ok(new JsonObject { ["messages"] = list });
                }
            case "/api/auth/get-online-vault.php": return GetVault(user, body);
            case "/api/auth/online-vault-deposit.php": return VaultDeposit(user, body);
            case "/api/game/online-vault-withdraw-direct.php":
                {
                    string stackId = Str(body, "stack_id");
                    int qty = (int)Num(body, "quantity");
                    if (stackId == "" || qty <= 0) return Fail(400, "Invalid parameters");
                    var (_, stack) = FindStack(user, stackId);
                    if (stack == null) return Fail(404, "Stack not found");
                    var result = new JsonObject { ["item_id"] = Str(stack, "item_id"), ["serialized_data"] = Str(stack, "serialized_data") };
                    int have = (int)Num(stack, "quantity");
                    int taken = TakeFromStack(user, stackId, qty);
                    Save();
                    result["quantity_withdrawn"] = taken;
                    result["remaining"] = have - taken;
                    return Ok(result);
                }
            case "/api/auth/sync-online-vault-upgrades.php":
                {
                    var vault = Vault(user, (int)Num(body, "vault_id"));
                    if (vault == null) return Fail(404, "Vault not found");
                    vault["slot_tier"] = Math.Max(0, (int)Num(body, "slot_tier"));
                    vault["stack_tier"] = Math.Max(0, (int)Num(body, "stack_tier"));
                    Save();
                    return Ok(new JsonObject { ["limits"] = Limits(vault) });
                }
        }
        return Fail(404, "Not found");
    }

    // ---------------------------------------------------------------- auth

    static JsonObject FindByName(string name) =>
        List(S, "users").OfType<JsonObject>().FirstOrDefault(u => string.Equals(Str(u, "username"), name, StringComparison.OrdinalIgnoreCase));

    static string Hash(string password, byte[] salt) =>
        Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(password, salt, 100000, HashAlgorithmName.SHA256, 32));

    static void SetPassword(JsonObject user, string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        user["password_salt"] = Convert.ToBase64String(salt);
        user["password_hash"] = Hash(password, salt);
    }

    static Reply Register(JsonObject body)
    {
        string name = Str(body, "username").Trim(), password = Str(body, "password");
        if (name == "" || password == "") return Fail(400, "Username and password are required");
        if (FindByName(name) != null) return Fail(409, "Username already exists");
        var users = List(S, "users");
        int id = NextId(users);
        string nick = Str(body, "nickname").Trim();
        var user = new JsonObject
        {
            ["id"] = id, ["username"] = name, ["nickname"] = nick == "" ? name : nick,
            ["web_login_enabled"] = Bool(body, "web_login_enabled", true), ["created_at"] = Now()
        };
        SetPassword(user, password);
        users.Add(user);
        Save();
        return Ok(new JsonObject { ["user_id"] = id, ["username"] = name, ["nickname"] = Str(user, "nickname"), ["message"] = "Registration successful" });
    }

    static Reply Login(JsonObject body)
    {
        var user = FindByName(Str(body, "username").Trim());
        if (user == null) return Fail(401, "Invalid username or password");
        var expected = Convert.FromBase64String(Str(user, "password_hash"));
        var actual = Convert.FromBase64String(Hash(Str(body, "password"), Convert.FromBase64String(Str(user, "password_salt"))));
        if (!CryptographicOperations.FixedTimeEquals(expected, actual)) return Fail(401, "Invalid username or password");

        int ttl = (int)Num(S, "token_ttl_seconds", 43200);
        string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        var expires = DateTime.UtcNow.AddSeconds(ttl);
        foreach (var old in Tokens.Where(t => DateTime.UtcNow >= t.Value.ExpiresUtc).Select(t => t.Key).ToList()) Tokens.Remove(old);
        Tokens[token] = ((int)Num(user, "id"), expires);
        user["last_login_at"] = Now();
        user["last_login_source"] = Str(body, "source");
        Save();
        return Ok(new JsonObject
        {
            ["user_id"] = Num(user, "id"), ["username"] = Str(user, "username"), ["nickname"] = Str(user, "nickname"),
            ["web_login_enabled"] = Bool(user, "web_login_enabled", true), ["created_at"] = Str(user, "created_at"),
            ["mod_api_token"] = token, ["mod_api_token_expires_at"] = expires.ToString("yyyy-MM-dd HH:mm:ss"),
            ["mod_api_token_ttl_seconds"] = ttl, ["mod_api_auth_mode"] = "bearer", ["message"] = "Login successful"
        });
    }

    // ---------------------------------------------------------------- pending actions

    static IEnumerable<JsonObject> ActionsOf(JsonObject user) =>
        List(S, "pending_actions").OfType<JsonObject>().Where(a => (int)Num(a, "user_id") == (int)Num(user, "id"));

    static Reply PendingActions(JsonObject user)
    {
        var list = new JsonArray();
        foreach (var a in ActionsOf(user).Where(a => Str(a, "status", "pending") == "pending"))
        {
            string type = Str(a, "action_type");
            var payload = a["payload"] is JsonValue v && v.GetValueKind() == JsonValueKind.String
                ? (JsonNode.Parse(v.GetValue<string>() is var s && s.Trim() != "" ? s : "{}") as JsonObject ?? new JsonObject())
                : (a["payload"]?.DeepClone() as JsonObject ?? new JsonObject());
            if (type == "restore_accounts" && payload.Count == 0) payload = RestorePayload(user);
            if (type == "online_vault_withdraw")
            {
                var (vault, stack) = FindStack(user, Str(payload, "stack_id"));
                if (stack != null)
                {
                    payload["vault_id"] = Num(vault, "id");
                    payload["item_id"] = Str(stack, "item_id");
                    payload["serialized_data"] = Str(stack, "serialized_data");
                    if (payload["quantity"] == null) payload["quantity"] = (int)Num(stack, "quantity");
                }
            }
            list.Add(new JsonObject
            {
                ["id"] = (int)Num(a, "id"), ["action_type"] = type, ["amount"] = Num(a, "amount"),
                ["created_at"] = Str(a, "created_at"), ["payload"] = payload.ToJsonString(Compact)
            });
        }
        return Ok(new JsonObject { ["actions"] = list });
    }

    // The restore payload, in the names RestoreAccountsFromWeb reads, from what sync-bank-accounts stored.
    static JsonObject RestorePayload(JsonObject user)
    {
        var accounts = new JsonArray();
        foreach (var a in (user["accounts"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            accounts.Add(new JsonObject
            {
                ["friendly_name"] = Str(a, "name", "Account"), ["account_type"] = Str(a, "type", "checking"),
                ["account_number"] = Str(a, "account_number"), ["account_last4"] = Str(a, "last4"),
                ["routing_number"] = Str(a, "routing_number"), ["balance"] = Num(a, "balance"),
                ["overdraft_enabled"] = Bool(a, "overdraft_enabled", false),
                ["linked_savings_account"] = Str(a, "linked_savings_full"), ["linked_savings_last4"] = Str(a, "linked_savings_last4"),
                ["has_savings_goal"] = Bool(a, "has_savings_goal", false), ["savings_goal"] = Num(a, "savings_goal"),
                ["goal_name"] = Str(a, "goal_name"), ["goal_deadline"] = Str(a, "goal_deadline"),
                ["last_investment_update"] = Str(a, "last_investment_update")
            });
        var loans = new JsonArray();
        foreach (var l in (user["loans"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            loans.Add(new JsonObject
            {
                ["loan_id"] = Str(l, "loan_id"), ["principal_amount"] = Num(l, "principal"), ["remaining_balance"] = Num(l, "remaining"),
                ["interest_rate"] = Num(l, "interest_rate"), ["date_taken"] = Str(l, "date_taken"), ["next_payment_due"] = Str(l, "next_payment"),
                ["payments_remaining"] = (int)Num(l, "payments_remaining"), ["total_payments"] = (int)Num(l, "total_payments"),
                ["payment_amount"] = Num(l, "payment_amount"), ["is_late"] = Bool(l, "is_late", false)
            });
        var payload = new JsonObject { ["accounts"] = accounts, ["loans"] = loans };
        if (user["user_meta"] is JsonObject meta && meta["credit_score"] != null)
            payload["metadata"] = new JsonObject { ["credit_score"] = (int)Num(meta, "credit_score") };
        return payload;
    }

    static Reply ConfirmAction(JsonObject user, JsonObject body)
    {
        int id = (int)Num(body, "action_id");
        var action = ActionsOf(user).FirstOrDefault(a => (int)Num(a, "id") == id);
        if (action == null) return Fail(404, "Action not found");
        if (Str(action, "status", "pending") != "pending") return Fail(409, "Action already " + Str(action, "status"));
        bool done = Str(body, "status") == "completed";
        action["status"] = done ? "completed" : "failed";
        action["error"] = body["error"]?.DeepClone();
        action["confirmed_at"] = Now();
        if (done)
        {
            var payload = action["payload"] is JsonValue v && v.GetValueKind() == JsonValueKind.String
                ? JsonNode.Parse(Str(action, "payload") is var s && s.Trim() != "" ? s : "{}") : action["payload"];
            string type = Str(action, "action_type");
            if (type == "change_password" && Str(payload, "new_password") != "")
            {
                SetPassword(user, Str(payload, "new_password"));
                action["payload"] = new JsonObject();
            }
            if (type == "online_vault_withdraw" && Str(payload, "stack_id") != "")
            {
                var (_, stack) = FindStack(user, Str(payload, "stack_id"));
                if (stack != null) TakeFromStack(user, Str(payload, "stack_id"), (int)Num(payload, "quantity", Num(stack, "quantity")));
            }
        }
        Save();
        return Ok(new JsonObject { ["action_id"] = id, ["status"] = Str(action, "status") });
    }

    // ---------------------------------------------------------------- online vault

    static JsonObject Vault(JsonObject user, int vaultId)
    {
        var vaults = List(user, "vaults");
        if (vaults.Count == 0)
            vaults.Add(new JsonObject
            {
                ["id"] = 1, ["name"] = "Main Vault", ["icon"] = "vault", ["color"] = "#09d6b6", ["is_default"] = true,
                ["slot_tier"] = 0, ["stack_tier"] = 0, ["items"] = new JsonArray()
            });
        var all = vaults.OfType<JsonObject>();
        return vaultId > 0 ? all.FirstOrDefault(v => (int)Num(v, "id") == vaultId)
                           : all.FirstOrDefault(v => Bool(v, "is_default", false)) ?? all.First();
    }

    static JsonObject Limits(JsonObject vault)
    {
        int Pick(string key, int tier, int dflt)
        {
            var table = S["vault_tiers"]?[key] as JsonArray;
            if (table == null || table.Count == 0) return dflt;
            return int.Parse(Text(table[Math.Min(tier, table.Count - 1)]));
        }
        return new JsonObject
        {
            ["max_slots"] = Pick("max_slots", (int)Num(vault, "slot_tier"), 10),
            ["max_stack"] = Pick("max_stack", (int)Num(vault, "stack_tier"), 20)
        };
    }

    static (JsonObject Vault, JsonObject Stack) FindStack(JsonObject user, string stackId)
    {
        foreach (var vault in List(user, "vaults").OfType<JsonObject>())
            foreach (var stack in List(vault, "items").OfType<JsonObject>())
                if (Str(stack, "stack_id") == stackId) return (vault, stack);
        return (null, null);
    }

    static int TakeFromStack(JsonObject user, string stackId, int qty)
    {
        var (vault, stack) = FindStack(user, stackId);
        if (stack == null) return 0;
        int have = (int)Num(stack, "quantity");
        int taken = Math.Min(have, qty);
        if (taken >= have) List(vault, "items").Remove(stack);
        else stack["quantity"] = have - taken;
        return taken;
    }

    static Reply GetVault(JsonObject user, JsonObject body)
    {
        bool made = List(user, "vaults").Count == 0;
        var vault = Vault(user, (int)Num(body, "vault_id"));
        if (made) Save();
        if (vault == null) return Fail(404, "Vault not found");
        var all = new JsonArray();
        foreach (var v in List(user, "vaults").OfType<JsonObject>())
            all.Add(new JsonObject
            {
                ["id"] = (int)Num(v, "id"), ["name"] = Str(v, "name"), ["icon"] = Str(v, "icon", "vault"), ["color"] = Str(v, "color", "#09d6b6"),
                ["is_default"] = Bool(v, "is_default", false), ["item_count"] = List(v, "items").Count
            });
        var result = new JsonObject
        {
            ["vault_id"] = (int)Num(vault, "id"), ["vault_name"] = Str(vault, "name"), ["all_vaults"] = all,
            ["items"] = List(vault, "items").DeepClone(),
            ["upgrades"] = new JsonObject { ["slot_tier"] = (int)Num(vault, "slot_tier"), ["stack_tier"] = (int)Num(vault, "stack_tier") },
            ["limits"] = Limits(vault)
        };
        return Ok(result);
    }

    static Reply VaultDeposit(JsonObject user, JsonObject body)
    {
        var vault = Vault(user, (int)Num(body, "vault_id"));
        if (vault == null) return Fail(404, "Vault not found");
        var incoming = (body["items"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
        if (incoming.Count == 0) return Fail(400, "No items");
        var items = List(vault, "items");
        var limits = Limits(vault);
        int maxSlots = (int)Num(limits, "max_slots"), maxStack = (int)Num(limits, "max_stack");
        if (items.Count + incoming.Count > maxSlots) return Fail(400, $"Not enough vault slots ({items.Count}/{maxSlots} used)");
        foreach (var it in incoming)
        {
            int q = (int)Num(it, "quantity");
            if (q <= 0 || Str(it, "item_id") == "") return Fail(400, "Invalid item");
            if (q > maxStack) return Fail(400, $"Stack of {q} exceeds max stack size {maxStack}");
        }
        foreach (var it in incoming)
        {
            var stack = (JsonObject)it.DeepClone();
            if (Str(stack, "stack_id") == "" || FindStack(user, Str(stack, "stack_id")).Stack != null)
                stack["stack_id"] = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
            // properties arrive as JSON text of a string list; they are kept as the list itself.
            if (stack["properties"] is JsonValue pv && pv.GetValueKind() == JsonValueKind.String)
                stack["properties"] = JsonNode.Parse(pv.GetValue<string>());
            stack["deposited_at"] = Now();
            items.Add(stack);
        }
        Save();
        return Ok(new JsonObject { ["vault_id"] = (int)Num(vault, "id"), ["deposited"] = incoming.Count });
    }

    // ---------------------------------------------------------------- prices

    static Reply Prices(string fsyms)
    {
        var result = new JsonObject();
        var prices = S["prices"] as JsonObject ?? new JsonObject();
        foreach (var sym in (fsyms ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (prices[sym.ToUpperInvariant()] != null)
                result[sym.ToUpperInvariant()] = new JsonObject { ["USD"] = Num(prices, sym.ToUpperInvariant()) };
        return new Reply { Body = result };
    }

    // ---------------------------------------------------------------- video catalog

    static string MediaDir()
    {
        string dir = Str(S["video"], "media_dir");
        return dir == "" ? Path.Combine(AppContext.BaseDirectory, "media") : Path.GetFullPath(dir, Path.GetDirectoryName(DataPath));
    }

    static string MediaUrl(string origin, string kind, string file) =>
        file == "" || file.StartsWith("http") ? file : $"{origin}/video/{kind}/{Uri.EscapeDataString(file)}";

    static IEnumerable<JsonObject> Titles() => (S["video"]?["titles"] as JsonArray ?? new JsonArray()).OfType<JsonObject>();

    static JsonObject Item(JsonObject t, string origin) => new JsonObject
    {
        ["id"] = Str(t, "id"), ["title"] = Str(t, "title"), ["thumbnail"] = MediaUrl(origin, "thumbs", Str(t, "thumbnail")),
        ["year"] = Str(t, "year"), ["content_type"] = Str(t, "content_type", "movie"), ["description"] = Str(t, "description"),
        ["views"] = Str(t, "views"), ["duration_formatted"] = Str(t, "duration_formatted"), ["uploader"] = Str(t, "uploader")
    };

    static string Size(long bytes) =>
        bytes >= 1 << 30 ? $"{bytes / (double)(1 << 30):0.0} GB" : bytes >= 1 << 20 ? $"{bytes / (double)(1 << 20):0.0} MB" :
        bytes >= 1 << 10 ? $"{bytes / 1024.0:0.0} KB" : $"{bytes} B";

    static Reply Video(string route, HttpListenerRequest req, string origin)
    {
        var q = req.QueryString;
        if (route.StartsWith("files/") || route.StartsWith("thumbs/"))
        {
            string name = Uri.UnescapeDataString(route.Substring(route.IndexOf('/') + 1));
            string file = Path.Combine(MediaDir(), name);
            if (name == "" || Path.GetFileName(name) != name || name.StartsWith(".") || !File.Exists(file)) return Fail(404, "Not found");
            string type = Path.GetExtension(name).ToLowerInvariant() switch
            {
                ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".mp4" => "video/mp4", ".webm" => "video/webm",
                _ => "application/octet-stream"
            };
            return new Reply { Bytes = File.ReadAllBytes(file), ContentType = type };
        }
        switch (route)
        {
            case "categories":
                {
                    var cats = new JsonArray();
                    foreach (var c in (S["video"]?["categories"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var ids = (c["ids"] as JsonArray ?? new JsonArray()).Select(Text).ToList();
                        var items = new JsonArray();
                        foreach (var id in ids)
                        {
                            var t = Titles().FirstOrDefault(x => Str(x, "id") == id);
                            if (t != null) items.Add(Item(t, origin));
                        }
                        cats.Add(new JsonObject { ["name"] = Str(c, "name"), ["items"] = items });
                    }
                    return Ok(new JsonObject { ["categories"] = cats });
                }
            case "search":
                {
                    string text = (q["q"] ?? "").Trim();
                    if (text == "") return Fail(400, "Query is required");
                    var results = new JsonArray();
                    foreach (var t in Titles().Where(t => Str(t, "title").Contains(text, StringComparison.OrdinalIgnoreCase)
                                                      || Str(t, "description").Contains(text, StringComparison.OrdinalIgnoreCase)))
                        results.Add(Item(t, origin));
                    return Ok(new JsonObject { ["results"] = results });
                }
            case "details":
                {
                    var t = Titles().FirstOrDefault(x => Str(x, "id") == q["id"]);
                    if (t == null) return Fail(404, "Not found");
                    var cast = new JsonArray();
                    foreach (var m in (t["cast"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                        cast.Add(new JsonObject
                        {
                            ["name"] = Str(m, "name"), ["character"] = Str(m, "character"),
                            ["profile_url"] = MediaUrl(origin, "thumbs", Str(m, "profile"))
                        });
                    return Ok(new JsonObject
                    {
                        ["title"] = Str(t, "title"), ["overview"] = Str(t, "overview", Str(t, "description")),
                        ["vote_average"] = Num(t, "vote_average"), ["genres"] = t["genres"]?.DeepClone() ?? new JsonArray(),
                        ["release_date"] = Str(t, "release_date"),
                        ["runtime"] = t["runtime"] == null ? null : JsonValue.Create((int)Num(t, "runtime")), ["cast"] = cast
                    });
                }
            case "streams":
                {
                    var t = Titles().FirstOrDefault(x => Str(x, "id") == q["id"]);
                    if (t == null) return Fail(404, "Not found");
                    var streams = new JsonArray();
                    foreach (var s in (t["streams"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        string name = Str(s, "file");
                        var info = new FileInfo(Path.Combine(MediaDir(), name));
                        bool exists = name != "" && info.Exists;
                        streams.Add(new JsonObject
                        {
                            ["hash"] = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Str(t, "id") + "|" + name + "|" + Str(s, "quality")))).ToLowerInvariant(),
                            ["direct_url"] = exists ? MediaUrl(origin, "files", name) : "",
                            ["quality"] = Str(s, "quality"), ["source"] = Str(s, "source", "Local"),
                            ["size"] = exists ? Size(info.Length) : "", ["seeders"] = (int)Num(s, "seeders")
                        });
                    }
                    return Ok(new JsonObject { ["streams"] = streams });
                }
        }
        return Fail(404, "Not found");
    }
}
