/*
 * Checks the security-camera page: paying only once a camera is placed, listing it and saving it
 * in cameras.txt, then the live view, settings and removal. OpenCameraPage leaves the user with
 * one account of $1,500. PlaceOne buys and places a camera for $1,000, taking the account from
 * 1500 to 500. End adds 1,500 back to cash, leaves any camera screen and logs out.
 */
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Money;
using Xunit;

namespace DradeNor.Tests
{
    [Collection("game")]
    public class CameraTests
    {
        readonly Game _game;
        public CameraTests(Game game) { _game = game; }

        /// <summary>
        /// Single throws unless the user has exactly one account.
        /// </summary>
        static float Balance() => BankController.ActiveInstance.GetAllAccounts().Single().Balance;

        // A user with one checking account holding $1,500 from cash, on the Security Cameras page.
        void OpenCameraPage(string user)
        {
            _game.Register(user);
            _game.Do("click OPEN ACCOUNT", "type FRIENDLY Main", "type INITIAL 1500", "click CREATE", "wait 0.5",
                     "click SETTINGS", "click SECURITY", "click Security Cameras");
        }

        // Buys one camera and places it on the wall 3 m east of the start, then turns back and returns to the page.
        void PlaceOne()
        {
            // Turning back by the same 90 degrees leaves the view facing north again after
            // placing.
            _game.Do("click BUY + PLACE", "wait 0.2", "look 90 0", "key Mouse0", "wait 0.2", "look -90 0",
                     "key F9", "wait 0.5", "click SETTINGS", "click SECURITY", "click Security Cameras");
        }

        void End()
        {
            NetworkSingleton<MoneyManager>.Instance.cashBalance += 1500f;
            // Without [LOGOUT] on screen, F9 is sent first so LogOut starts from a screen that has
            // it.
            if (!_game.Screen().Contains("[LOGOUT]")) _game.Do("key F9", "wait 0.5");
            _game.LogOut();
        }

        [Fact]
        public void BuyAndPlaceChargesOnlyAfterPlacementAndTheCameraIsListedAndSaved()
        {
            OpenCameraPage("cam_buy");
            Assert.Equal(1500f, Balance());

            // Facing north there is no surface in view, so a click places nothing; Escape cancels
            // placement and charges nothing.
            _game.Do("click BUY + PLACE", "wait 0.2", "key Mouse0", "wait 0.2", "key Escape", "wait 0.2");
            Assert.Equal(1500f, Balance());

            _game.Do("key F9", "wait 0.5", "click SETTINGS", "click SECURITY", "click Security Cameras");
            PlaceOne();
            Assert.Equal(500f, Balance());
            Assert.Single(File.ReadAllLines(Path.Combine(_game.UserDir("cam_buy"), "Security", "cameras.txt")));
            string screen = _game.Screen();
            Assert.Contains("Cameras: 1/20", screen);
            Assert.Contains("[VIEW]", screen);

            // With $500 left the next purchase is refused before placement.
            _game.Do("click BUY + PLACE");
            // The $500 left is below the $1,000 a camera took, so the refusal comes before
            // placement.
            Assert.Contains("Insufficient funds in Main", _game.Screen());
            End();
        }

        [Fact]
        public void ViewSettingsAndRemoveActOnThePlacedCamera()
        {
            OpenCameraPage("cam_view");
            PlaceOne();
            string file = Path.Combine(_game.UserDir("cam_view"), "Security", "cameras.txt");

            _game.Do("click VIEW");
            string screen = _game.Screen();
            Assert.Contains("● LIVE", screen);
            Assert.Contains("Pan: 0°", screen);
            _game.Do("hold RightArrow 0.25", "hold UpArrow 0.25", "hold PageUp 0.25");
            screen = _game.Screen();
            Assert.DoesNotContain("Pan: 0°", screen);
            Assert.DoesNotContain("Tilt: 0°", screen);
            Assert.DoesNotContain("Zoom: 1.0x", screen);

            // Names the camera Lobby Cam, types 90 into the field found by 60, and ► moves the
            // quality to High. The 90 and the name end the saved line.
            _game.Do("click ⚙ SETTINGS", "type Camera Lobby Cam", "type 60 90", "click ►", "click Btn_SAVE");
            screen = _game.Screen();
            Assert.Contains("Lobby Cam  (1/1)", screen);
            Assert.Contains("|  High", screen);
            Assert.EndsWith("|90|30|2|Lobby Cam", File.ReadAllLines(file).Single());

            _game.Do("click ◄ BACK", "click REMOVE");
            Assert.Contains("Cameras: 0/20", _game.Screen());
            // REMOVE leaves cameras.txt empty rather than deleting it, since ReadAllLines would
            // throw on a missing file.
            Assert.Empty(File.ReadAllLines(file));
            End();
        }
    }
}
