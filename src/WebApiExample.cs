/*
 * Sample routines that call WebApiClient and report every outcome through MelonLogger instead of
 * returning it. Each one logs a header, makes its calls in sequence, and branches on the Success
 * flag of the result before reading any other field. Registration checks the name first, then
 * registers, then logs in with the same credentials.
 */
using Il2CppFishNet;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DradeNor
{
    public static class WebApiExample
    {
        /// <summary>
        /// Aborts only when the check succeeded and the name exists; a failed check still goes on
        /// to the registration attempt.
        /// </summary>
        public static void ExampleRegister(string username, string password, string nickname)
        {
            MelonLogger.Msg("=== Example: User Registration ===");
            
            // Check username availability
            var checkResult = WebApiClient.VerifyUsername(username);
            if (checkResult.Success && checkResult.Exists)
            {
                MelonLogger.Warning($"Username '{username}' is already taken!");
                return;
            }
            
            // Register new user
            var regResult = WebApiClient.Register(username, password, nickname, true);
            
            if (regResult.Success)
            {
                MelonLogger.Msg($"✅ Registration successful!");
                MelonLogger.Msg($"   User ID: {regResult.UserId}");
                MelonLogger.Msg($"   Username: {regResult.Username}");
                MelonLogger.Msg($"   Nickname: {regResult.Nickname}");
                
                // Auto-login after registration
                var loginResult = WebApiClient.Login(username, password, "tool");
                // A failed automatic login after a successful registration logs nothing.
                if (loginResult.Success)
                {
                    MelonLogger.Msg("Auto-login successful!");
                }
            }
            else
            {
                MelonLogger.Error($"❌ Registration failed: {regResult.Error}");
            }
        }
        
        /// <summary>
        /// On success logs the returned account fields and uses the nickname as the session display
        /// name; on failure logs only the returned error text.
        /// </summary>
        public static void ExampleLogin(string username, string password)
        {
            MelonLogger.Msg("=== Example: User Login ===");
            
            var loginResult = WebApiClient.Login(username, password, "tool");
            
            if (loginResult.Success)
            {
                MelonLogger.Msg($"✅ Login successful!");
                MelonLogger.Msg($"   User ID: {loginResult.UserId}");
                MelonLogger.Msg($"   Username: {loginResult.Username}");
                MelonLogger.Msg($"   Nickname: {loginResult.Nickname}");
                MelonLogger.Msg($"   Web Login: {(loginResult.WebLoginEnabled ? "Enabled" : "Disabled")}");
                MelonLogger.Msg($"   Account Created: {loginResult.CreatedAt}");
                
                // Access user data
                var userId = loginResult.UserId;
                var userName = loginResult.Username;
                var displayName = loginResult.Nickname;
                
                // Use this data to initialize your mod's user session
                MelonLogger.Msg($"Session initialized for user: {displayName}");
            }
            else
            {
                MelonLogger.Error($"❌ Login failed: {loginResult.Error}");
            }
        }
        
        /// <summary>
        /// Separates a failed request, logged as an error, from a successful check that reports the
        /// name as taken or available.
        /// </summary>
        public static void ExampleVerifyUsername(string username)
        {
            MelonLogger.Msg("=== Example: Username Verification ===");
            
            var verifyResult = WebApiClient.VerifyUsername(username);
            
            if (verifyResult.Success)
            {
                if (verifyResult.Exists)
                {
                    MelonLogger.Msg($"❌ Username '{username}' is already taken");
                }
                else
                {
                    MelonLogger.Msg($"✅ Username '{username}' is available");
                }
            }
            else
            {
                MelonLogger.Error($"❌ Verification failed: {verifyResult.Error}");
            }
        }
        
        /// <summary>
        /// An unreachable API only produces two warnings; nothing is thrown or returned to the
        /// caller.
        /// </summary>
        public static void ExampleTestConnection()
        {
            MelonLogger.Msg("=== Example: API Connection Test ===");
            
            bool isOnline = WebApiClient.TestConnection();
            
            if (isOnline)
            {
                MelonLogger.Msg("✅ Web API is online and reachable!");
            }
            else
            {
                MelonLogger.Warning("⚠️ Web API is offline or unreachable");
                MelonLogger.Warning("   Users can still use mod offline, but web features disabled");
            }
        }
        
        public static void IntegrationExample()
        {
        }
    }
}
