/*
 * Drives the running game through the shared fixture to check the Graffiti Lab toolkit: placing a
 * free canvas with F6, closing it with F8, the placement preview, the paint pixel cap override and
 * image import. Each test goes through Run. Run saves the camera pose and uses Lab to register a
 * fresh user, open the lab page and set every row. In a finally block it then closes any canvas,
 * puts the spray away, clears all drawings, restores the camera, turns the toolkit off and logs
 * out, so the next test in the shared game starts from the same state. Aim turns to a wall and
 * returns the ray hit that canvas and preview positions are measured against.
 */
using System;
using System.IO;
using System.Linq;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Graffiti;
using Il2CppScheduleOne.PlayerScripts;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DradeNor.Tests
{
    /// <summary>
    /// The tests share one running game through the "game" collection, so xUnit runs them one after
    /// another and each must leave the game as it found it.
    /// </summary>
    [Collection("game")]
    public class GraffitiTests
    {
        readonly Game _game;
        public GraffitiTests(Game game) { _game = game; }

        /// <summary>
        /// Labels of the Graffiti Lab rows; OpenLab and Set find each row's object by its label
        /// with "Container" appended.
        /// </summary>
        const string Toolkit = "Enable Graffiti Toolkit", Anywhere = "Allow Anywhere Placement (F6)", Preview = "Show Placement Preview Box", Cap = "Override Paint Pixel Cap";

        /// <summary>
        /// Found afresh on every read, so walls that were moved or opened since the last read are
        /// seen.
        /// </summary>
        static SpraySurfaceInteraction[] Walls => UnityEngine.Object.FindObjectsOfType<SpraySurfaceInteraction>();
        /// <summary>
        /// Null when no canvas is open; SingleOrDefault throws if two are open at once, which fails
        /// the test.
        /// </summary>
        static SpraySurfaceInteraction Open => Walls.SingleOrDefault(w => w.IsOpen);
        static Camera Cam => PlayerSingleton<PlayerCamera>.Instance.Camera;

        // Logs in and opens the Graffiti Lab page from Bank Settings, with the given rows switched on.
        void Lab(string user, params string[] on)
        {
            _game.Register(user);
            OpenLab();
            // Every row is set explicitly, on or off, so a toggle left on by an earlier test
            // cannot carry into this one.
            foreach (var row in new[] { Toolkit, Anywhere, Preview, Cap }) Set(row, on.Contains(row));
        }

        // Opens the app if it is closed, then the Graffiti Lab page.
        void OpenLab()
        {
            // An existing row container means the lab page is already showing, so nothing is
            // clicked.
            if (GameObject.Find(Toolkit + "Container") != null) return;
            // F9 toggles the app, so it is pressed only when the Bank Settings screen is not
            // already on screen.
            if (!_game.Screen().Contains("[BANK SETTINGS]")) _game.Do("key F9", "wait 0.5");
            _game.Do("click BANK SETTINGS", "click MOD CONFIG", "click Graffiti Lab", "wait 0.3");
        }

        /// <summary>
        /// Throws if the row is not on screen, so callers open the lab page first.
        /// </summary>
        static void Set(string row, bool on) => GameObject.Find(row + "Container").GetComponentInChildren<Toggle>().isOn = on;

        // The save's spray paint, equipped with its hotbar number key (again to put it away).
        static string Spray => "key Alpha" + (PlayerSingleton<PlayerInventory>.Instance.hotbarSlots.ToList().FindIndex(s => s.ItemInstance?.ID == "spraypaint") + 1);

        // Closes the app and turns to the wall 3 m east of the start; returns where the mouse ray meets it.
        bool _aimed;
        /// <summary>
        /// The ray starts at the mouse position and reaches only 4.5 m, so the assert fails when no
        /// wall is within reach.
        /// </summary>
        RaycastHit Aim()
        {
            _game.Do("key F9", "wait 0.2", "look 90 0");
            // Tells Run's cleanup to undo this 90-degree turn.
            _aimed = true;
            Assert.True(Physics.Raycast(Cam.ScreenPointToRay(Input.mousePosition), out var hit, 4.5f));
            return hit;
        }

        // Runs the job, then closes any canvas, puts the spray and the camera back, switches the toolkit off and logs out.
        void Run(string user, string[] rows, Action job)
        {
            // The camera's local pose is captured before anything runs so cleanup can restore it
            // even when the job fails partway.
            var camPos = Cam.transform.localPosition; var camRot = Cam.transform.localRotation;
            Lab(user, rows);
            // The finally block runs whether the job passes or an assert throws, so a failing test
            // still leaves the game reset for the others.
            try { job(); }
            finally
            {
                // Waiting 1.1 s gets past the first second in which a borrowed wall ignores
                // closes; F8 is then held briefly to close any open canvas.
                _game.Do("wait 1.1", "hold F8 0.1");
                // The spray key toggles, so pressing it again puts the equipped spray away.
                if (PlayerSingleton<PlayerInventory>.Instance.isAnythingEquipped) _game.Do(Spray);
                // Clearing every wall matters because a painted wall stays where it was placed.
                foreach (var w in Walls) w.SpraySurface.ClearDrawing();
                Cam.transform.localPosition = camPos; Cam.transform.localRotation = camRot;
                if (_aimed) _game.Do("look -90 0");
                // The toolkit row can only be reached on the lab page, which Aim's F9 closed.
                OpenLab();
                Set(Toolkit, false);
                _game.LogOut();
            }
        }

        [Fact]
        public void F6PlacesAFreeCanvasOnTheWallInViewOnlyWithSprayPaintAndTheSettingOn()
        {
            Run("gr_place", new[] { Toolkit }, () =>
            {
                var hit = Aim();
                _game.Do(Spray, "key F6", "wait 0.3");
                Assert.Null(Open); // anywhere placement off
                OpenLab();
                Set(Anywhere, true);
                // F9 closes the app; the spray key here puts away the spray still equipped from
                // the first attempt.
                _game.Do("key F9", "wait 0.2", Spray, "key F6", "wait 0.3");
                Assert.Null(Open); // spray paint put away
                // Re-equipped, but turned back away from the wall, so nothing is in reach.
                _game.Do(Spray, "look -90 0", "key F6", "wait 0.3");
                Assert.Null(Open); // nothing in view
                // Facing the wall again with spray equipped and the setting on, all three
                // conditions now hold.
                _game.Do("look 90 0", "key F6", "wait 0.3");

                var open = Open;
                Assert.NotNull(open);
                Assert.True(open.Canvas.gameObject.activeSelf);
                Assert.Equal(252, open.SpraySurface.Width);
                // The canvas centre is the midpoint of two opposite corners; it must sit within 1
                // cm of the hit point moved 2 cm out along the wall normal.
                var centre = (open.SpraySurface.BottomLeftPoint.position + open.SpraySurface.TopRightPoint) * 0.5f;
                Assert.True(Vector3.Distance(centre, hit.point + hit.normal * 0.02f) < 0.01f, centre + " vs " + hit.point);
                // The player camera is moved onto the canvas's own viewing position.
                Assert.True(Vector3.Distance(Cam.transform.position, open.CameraPosition.position) < 0.01f);
                Assert.Contains("Free graffiti canvas opened (F8 to force close)", _game.Screen());
            });
        }

        [Fact]
        public void F8ClosesTheCanvasAfterItsFirstSecondAndPutsAnUnpaintedWallBack()
        {
            Run("gr_close", new[] { Toolkit, Anywhere }, () =>
            {
                // Each wall's position is recorded before placement so the borrowed wall's home
                // can be checked after it closes.
                var homes = Walls.ToDictionary(w => w, w => w.transform.position);
                Aim();
                _game.Do(Spray, "key F6", "wait 0.3");
                var open = Open;
                var home = homes[open];
                // Placement moves an existing wall to the spot in view rather than creating a new
                // one.
                Assert.NotEqual(home, open.transform.position);
                _game.Do("key F8");
                Assert.True(open.IsOpen); // a borrowed wall ignores closes in its first second
                // After a second the same F8 is obeyed.
                _game.Do("wait 1", "key F8");
                Assert.False(open.IsOpen);
                Assert.False(open.Canvas.gameObject.activeSelf);
                // An unpainted wall goes back exactly to its recorded home.
                Assert.Equal(home, open.transform.position);
                Assert.Contains("Graffiti canvas closed", _game.Screen());
            });
        }

        [Fact]
        public void ThePreviewOutlinesTheSpotInViewWhileSprayPaintIsEquipped()
        {
            Run("gr_preview", new[] { Toolkit, Anywhere, Preview }, () =>
            {
                var hit = Aim();
                _game.Do(Spray, "wait 0.2");
                // The preview is looked up by object name; the null-conditional turns a missing
                // object into a failed NotNull rather than an exception.
                var line = GameObject.Find("DAB_GraffitiPlacementPreview")?.GetComponent<LineRenderer>();
                Assert.NotNull(line);
                // Points 0 and 2 are opposite corners, so their midpoint is the box centre,
                // checked against the same offset hit point as a placed canvas.
                var centre = (line.GetPosition(0) + line.GetPosition(2)) * 0.5f;
                Assert.True(Vector3.Distance(centre, hit.point + hit.normal * 0.02f) < 0.01f);
                // The side from point 0 to point 1 is 1 m long to three decimal places.
                Assert.Equal(1f, Vector3.Distance(line.GetPosition(0), line.GetPosition(1)), 3);
                OpenLab();
                Set(Preview, false);
                _game.Do("key F9", "wait 0.2");
                // GameObject.Find skips inactive objects, so this holds whether the preview was
                // destroyed or deactivated.
                Assert.Null(GameObject.Find("DAB_GraffitiPlacementPreview"));
                OpenLab();
                Set(Preview, true);
                // The spray equipped since the start is toggled off by this press.
                _game.Do("key F9", Spray, "wait 0.2");
                Assert.Null(GameObject.Find("DAB_GraffitiPlacementPreview")); // put away
                _game.Do(Spray, "key F6", "wait 0.2");
                Assert.NotNull(Open);
                Assert.Null(GameObject.Find("DAB_GraffitiPlacementPreview")); // hidden while a canvas is open
            });
        }

        [Fact]
        public void ThePaintCapOverrideScalesThePaintedPixelsTheGameCounts()
        {
            Run("gr_cap", new[] { Toolkit }, () =>
            {
                // The first wall is painted directly through its server method, so no canvas or
                // aiming is needed.
                var surface = Walls[0].SpraySurface;
                var strokes = new Il2CppSystem.Collections.Generic.List<SprayStroke>();
                strokes.Add(new SprayStroke(new UShort2(0, 10), new UShort2(99, 10), ESprayColor.Red, 4)); // 400 pixels
                surface.AddStrokes_Server(strokes, 0);
                // With the override off the count is reported as the game counts it.
                Assert.Equal(400, surface.DrawingPaintedPixelCount); // override off
                Set(Cap, true);
                Assert.Equal(400, surface.DrawingPaintedPixelCount); // cap 25,000 is the game's own
                var plus = GameObject.Find("PaintCapRow").GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "+");
                // Thirty presses raise the cap from 25,000 to 100,000, four times higher, and the
                // count falls by the same factor: 400 / 4 = 100.
                for (int i = 0; i < 30; i++) plus.onClick.Invoke();
                Assert.Contains("100,000", _game.Screen());
                Assert.Equal(100, surface.DrawingPaintedPixelCount);
                // The new cap is written to the settings file under the game folder as soon as it
                // changes.
                Assert.Contains("PaintCap=100000", File.ReadAllText(Path.Combine(_game.Folder, "UserData", "DradeNor", "graffiti_settings.txt")));
                var minus = GameObject.Find("PaintCapRow").GetComponentsInChildren<Button>().Single(b => b.GetComponentInChildren<Text>().text == "-");
                // Pressing minus as often as plus and switching the override off return the cap
                // setting for later tests.
                for (int i = 0; i < 30; i++) minus.onClick.Invoke();
                Set(Cap, false);
            });
        }

        [Fact]
        public void TheImportButtonPaintsTheImageChosenInTheGraffitiLabOntoTheOpenCanvas()
        {
            // Imports are read from this folder; the test creates it here and deletes it in the
            // finally block.
            string folder = Path.Combine(_game.Folder, "UserData", "DradeNor", "GraffitiImports");
            Directory.CreateDirectory(folder);
            // 32x32: the left half red, the right half transparent.
            var tex = new Texture2D(32, 32);
            for (int y = 0; y < 32; y++) for (int x = 0; x < 32; x++) tex.SetPixel(x, y, x < 16 ? new Color(0.86f, 0.16f, 0.16f, 1f) : new Color(1f, 1f, 1f, 0f));
            File.WriteAllBytes(Path.Combine(folder, "red.png"), tex.EncodeToPNG());
            File.WriteAllText(Path.Combine(folder, "broken.png"), "not a png");
            // red.png is backdated a minute so broken.png is the newest file and is selected when
            // the page opens.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "red.png"), DateTime.UtcNow.AddMinutes(-1));
            try
            {
                Run("gr_import", new[] { Toolkit, Anywhere }, () =>
                {
                    Assert.Contains("Selected: broken.png", _game.Screen()); // the newest is chosen first
                    Aim();
                    // An unreadable file reports an error and adds no strokes to the canvas.
                    _game.Do(Spray, "key F6", "wait 0.3", "click IMPORT broken.png", "wait 0.1");
                    Assert.Contains("Could not read image broken.png", _game.Screen());
                    var open = Open;
                    Assert.Equal(0, open.SpraySurface.DrawingStrokeCount);

                    // The wait clears the one-second close guard before F8 closes the empty
                    // canvas.
                    _game.Do("wait 1", "hold F8 0.1");
                    OpenLab();
                    _game.Do("click red", "wait 0.1");
                    Assert.Contains("Selected: red.png", _game.Screen());
                    Assert.Null(GameObject.Find("GraffitiImportBtn")); // no canvas open
                    // The spray stayed equipped and the view still faces the wall, so F6 places a
                    // canvas again without re-aiming.
                    _game.Do("key F9", "wait 0.2", "key F6", "wait 0.3", "click IMPORT red.png", "wait 0.1");
                    open = Open;
                    int count = open.SpraySurface.DrawingStrokeCount;
                    Assert.Contains($"Imported red.png ({count} strokes)", _game.Screen());
                    // One red run per sampled row (every 2nd of rows 8..243), from x=8 to the image's middle.
                    Assert.Equal(118, count);
                    // Recorded right after placement, to compare once the painted canvas is
                    // closed.
                    var placed = open.transform.position;
                    _game.Do("wait 1.1", "hold F8 0.1");
                    Assert.False(open.IsOpen);
                    Assert.Equal(placed, open.transform.position); // a painted wall stays where it was placed
                });
            }
            finally { Directory.Delete(folder, true); }
        }
    }
}
