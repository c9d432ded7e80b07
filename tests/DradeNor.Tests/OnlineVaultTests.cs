/*
 * Checks the online storage vault against a local web service that each test starts with StartWeb
 * and stops in finally. A Start session drives the game UI, while Vault reads the service's
 * web.json directly to see what the server stored for a user. The tests cover sending items online
 * and withdrawing them, a slot upgrade paid from a bank account, a stack upgrade refused for lack
 * of money, and a withdrawal refused after the login fell back to the local account.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class OnlineVaultTests
    {
        readonly Game _game;
        public OnlineVaultTests(Game game) { _game = game; }

        /// <summary>
        /// Reads web.json afresh on each call, finds the user by username and returns that user's
        /// first vault, so polling sees the service's latest write; First throws if the user is
        /// absent.
        /// </summary>
        JsonNode Vault(string user) =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(_game.Folder, "web.json")))["users"].AsArray().First(u => (string)u["username"] == user)["vaults"][0];

        /// <summary>Registers and logs in USER, puts the hotbar's 10 OG Kush in the local vault and sends them online.</summary>
        static void SendOnline(Start s, string user)
        {
            s.Register(user);
            s.Login(user);
            s.Do("click BANK SETTINGS", "click PRODUCTS", "click Storage Vault", "wait 0.5", "click DEPOSIT", "wait 0.5", "click SEND ONLINE");
            // Until waits for the empty local vault that follows a successful send.
            s.Until("Vault is empty");
        }

        [Fact]
        public void AnItemSentOnlineIsListedAndAWithdrawalPutsItIntoTheInventory()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "vault", quality: "Premium");
                SendOnline(s, "vault_send");
                // The service's file, not the screen, shows that the 10 items arrived.
                Assert.Equal(10, (int)Vault("vault_send")["items"][0]["quantity"]);
                s.Do("click ONLINE");
                var screen = s.Until("x10");
                Assert.Contains("OG Kush", screen);
                Assert.Contains("Slots: 1/10", screen);
                s.Do("click WITHDRAW", "wait 0.5", "click CONFIRM WITHDRAW");
                Assert.Contains("No items in online vault", s.Until("No items in online vault"));
                Assert.Empty(Vault("vault_send")["items"].AsArray());
                s.Do("click BACK", "wait 0.5");
                // Only the part after the YOUR INVENTORY heading is checked, where the withdrawn
                // stack must keep its Premium quality.
                Assert.Contains("x10  Premium", s.Do("click Refresh", "screen").Split("YOUR INVENTORY")[1]);
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void ASlotUpgradeIsPaidFromAnAccountAndSyncedAndTooLittleMoneyIsRefused()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "vaultupg", cash: 20000);
                s.Register("vault_upg");
                s.Login("vault_upg");
                s.Until("Cash: <color");
                // Main is opened with 12,000 of the 20,000 cash; the later refusal's have $2,000
                // shows that the slot upgrade took 10,000 from it.
                s.Do("click OPEN ACCOUNT", "type Bills Main", "type 1000 12000", "click CREATE", "wait 1");
                s.Do("click BANK SETTINGS", "click PRODUCTS", "click Storage Vault", "wait 0.5", "click ONLINE");
                s.Until("Just synced");
                s.Do("click OnlineVaultUpgradeBtn", "wait 0.5", "click UPGRADE SLOTS");
                Assert.Contains("Slots: 0/20", s.Until("Slots: 0/20"));
                // The sync reaches the service with a delay, so the file is polled up to 50 times,
                // 0.2 s of game time each, until slot_tier reads 1.
                for (int i = 0; i < 50 && (int)Vault("vault_upg")["slot_tier"] != 1; i++) s.Do("wait 0.2");
                Assert.Equal(1, (int)Vault("vault_upg")["slot_tier"]);
                s.Do("click OnlineVaultUpgradeBtn", "wait 0.5", "click UPGRADE STACK");
                Assert.Contains("Insufficient funds! Need $8,000, have $2,000", s.Do("wait 0.5", "screen"));
                // The refused stack upgrade leaves stack_tier unchanged on the server.
                Assert.Equal(0, (int)Vault("vault_upg")["stack_tier"]);
            }
            finally { _game.StopWeb(); }
        }

        [Fact]
        public void AWithdrawalWhileNotConnectedIsRefused()
        {
            _game.StartWeb();
            try
            {
                using var s = new Start(_game, "vaultoff");
                SendOnline(s, "vault_off");
                // The service is stopped before logging in again, so this login cannot reach it.
                _game.StopWeb();
                s.Login("vault_off");   // falls back to the local account: not connected
                s.Do("click BANK SETTINGS", "click PRODUCTS", "click Storage Vault", "wait 0.5", "click ONLINE", "wait 0.5");
                Assert.Contains("Cannot withdraw – not connected to server", s.Do("click WITHDRAW", "wait 0.2", "screen"));
            }
            finally { _game.StopWeb(); }
        }
    }
}
