/*
 * Tests a command-line patcher that is run through Program.Main against copies of game assemblies
 * in a temporary folder. The first class checks the exit codes (0 when written, 2 when nothing is
 * left to do, 1 on failure), the per-fix report lines, the backup rule and writing to a separate
 * output path. PatchedGame runs the patcher once and loads the patched bytes into memory as an
 * xUnit class fixture. The behaviour tests all share that one loaded assembly, so static
 * collections such as YoutuberDAO.all persist between tests and are cleared first wherever a test
 * depends on their contents.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using YoutubersLifeFixes;

namespace Security.Tests
{
    public class YoutubersLifeFixesTests
    {
        /// <summary>
        /// Assembly-CSharp.dll is the file being patched; the other two are copied next to it so
        /// the folder holds all three.
        /// </summary>
        private static readonly string[] GameDlls = { "Assembly-CSharp.dll", "UnityEngine.dll", "DAO.dll" };

        /// <summary>
        /// Copies each DLL from the test output directory into the temp folder and returns the
        /// Assembly-CSharp copy's path; File.Copy without overwrite throws if a target already
        /// exists, so call this at most once per TempDir.
        /// </summary>
        internal static string GameFolder(TempDir dir)
        {
            foreach (string dll in GameDlls)
                File.Copy(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dll), dir[dll]);
            return dir["Assembly-CSharp.dll"];
        }

        /// <summary>
        /// Runs Main with the given arguments and returns the captured console text, with the exit
        /// code in the out parameter.
        /// </summary>
        private static string Patch(out int code, params string[] args)
        {
            return Run.Console(() => YoutubersLifeFixes.Program.Main(args), out code);
        }

        [Fact]
        public void PatchesInPlaceWithOneBackup()
        {
            using (var dir = new TempDir())
            {
                string input = GameFolder(dir);
                byte[] original = File.ReadAllBytes(input);
                string output = Patch(out int code, input);
                Assert.Equal(0, code);
                // One "[applied] " line per fix, eleven in all; Multiline lets ^ match at the
                // start of every report line.
                Assert.Equal(11, Regex.Matches(output, @"^\[applied\] ", RegexOptions.Multiline).Count);
                Assert.Contains("Wrote " + input, output);
                // The .bak keeps the unpatched bytes while the input path is overwritten with the
                // patched assembly.
                Assert.Equal(original, File.ReadAllBytes(input + ".bak"));
                Assert.NotEqual(original, File.ReadAllBytes(input));
            }
        }

        [Fact]
        public void PatchedFileReportsEveryFixPresentAndWritesNothing()
        {
            using (var dir = new TempDir())
            {
                string input = GameFolder(dir);
                Patch(out _, input);
                byte[] patched = File.ReadAllBytes(input);
                byte[] backup = File.ReadAllBytes(input + ".bak");
                string output = Patch(out int code, input);
                // A second run finds nothing to apply, exits with 2 and must leave both the
                // patched file and the earlier backup byte-for-byte unchanged.
                Assert.Equal(2, code);
                Assert.Equal(11, Regex.Matches(output, @"^\[already\] ", RegexOptions.Multiline).Count);
                Assert.Contains("All fixes are already present. Nothing written.", output);
                Assert.Equal(patched, File.ReadAllBytes(input));
                Assert.Equal(backup, File.ReadAllBytes(input + ".bak"));
            }
        }

        [Fact]
        public void PatchesToAnotherPathWithoutTouchingTheInput()
        {
            using (var dir = new TempDir())
            {
                string input = GameFolder(dir);
                byte[] original = File.ReadAllBytes(input);
                // Given an explicit output path, the input stays untouched and no .bak is created.
                Patch(out int code, input, dir["out.dll"]);
                Assert.Equal(0, code);
                Assert.Equal(original, File.ReadAllBytes(input));
                Assert.True(File.Exists(dir["out.dll"]));
                Assert.False(File.Exists(input + ".bak"));
            }
        }

        [Fact]
        public void FailsCleanlyOnBadInput()
        {
            using (var dir = new TempDir())
            {
                // No arguments prints usage and exits with 1.
                Assert.Contains("Usage:", Patch(out int code));
                Assert.Equal(1, code);

                File.WriteAllText(dir["junk.dll"], "not an assembly");
                // The report puts two spaces after "[failed]", so the expected text must match
                // exactly.
                Assert.Contains("[failed]  Could not read " + dir["junk.dll"], Patch(out code, dir["junk.dll"]));
                Assert.Equal(1, code);

                // Another game version: an assembly without the types the fixes need.
                GameFolder(dir);
                // UnityEngine.dll is a readable assembly that lacks YoutuberDAO, so the
                // venue-unlock fix fails; a failure must leave the file unchanged and write no
                // backup.
                byte[] other = File.ReadAllBytes(dir["UnityEngine.dll"]);
                string output = Patch(out code, dir["UnityEngine.dll"]);
                Assert.Equal(1, code);
                Assert.Contains("[failed]  Venue unlock by subscribers: Type YoutuberDAO not found", output);
                Assert.Equal(other, File.ReadAllBytes(dir["UnityEngine.dll"]));
                Assert.False(File.Exists(dir["UnityEngine.dll.bak"]));
            }
        }
    }

    // The patched stand-in game, loaded once; each test checks one fix's changed behaviour.
    public class PatchedGame
    {
        /// <summary>
        /// Loaded from a byte array rather than from the path, so the temp folder can be deleted
        /// once the constructor's using block ends.
        /// </summary>
        public readonly Assembly Game;

        public PatchedGame()
        {
            using (var dir = new TempDir())
            {
                string input = YoutubersLifeFixesTests.GameFolder(dir);
                // The exit code is ignored here; if patching fails, the unpatched assembly is
                // loaded and the behaviour tests fail on its old behaviour instead.
                Run.Console(() => YoutubersLifeFixes.Program.Main(new[] { input }), out _);
                Game = Assembly.Load(File.ReadAllBytes(input));
            }
        }

        /// <summary>
        /// Returns dynamic so tests reach members by name at runtime; an unknown type name gives a
        /// null Type and CreateInstance throws.
        /// </summary>
        public dynamic New(string type) { return Activator.CreateInstance(Game.GetType(type)); }

        /// <summary>
        /// Looks for a public static field first and falls back to a public static property of the
        /// same name; if neither exists the property lookup is null and the call throws.
        /// </summary>
        public dynamic Static(string type, string member)
        {
            Type t = Game.GetType(type);
            FieldInfo field = t.GetField(member);
            return field != null ? field.GetValue(null) : t.GetProperty(member).GetValue(null);
        }

        public object Call(string type, string method, params object[] args)
        {
            // Invokes a public static method with a null target and returns its result.
            return Game.GetType(type).GetMethod(method).Invoke(null, args);
        }
    }

    public class YoutubersLifeFixedBehaviourTests : IClassFixture<PatchedGame>
    {
        private readonly PatchedGame game;

        public YoutubersLifeFixedBehaviourTests(PatchedGame game) { this.game = game; }

        /// <summary>
        /// Adds a YoutuberDAO and a Channel linked by Id/Id_youtuber to the shared static lists;
        /// the subscriber count is held on the channel.
        /// </summary>
        private dynamic Youtuber(int id, long subscribers)
        {
            dynamic youtuber = game.New("YoutuberDAO");
            youtuber.Id = id;
            game.Static("YoutuberDAO", "all").Add(youtuber);
            dynamic channel = game.New("Channel");
            channel.Id_youtuber = id;
            channel.Subscribers = subscribers;
            game.Static("ChannelDAO", "channels").Add(channel);
            return youtuber;
        }

        /// <summary>
        /// Both lists are static on the fixture-wide assembly, so they are emptied before each
        /// scenario to keep earlier entries from affecting the ranking.
        /// </summary>
        private void NoYoutubers()
        {
            game.Static("YoutuberDAO", "all").Clear();
            game.Static("ChannelDAO", "channels").Clear();
        }

        [Fact]
        public void VenueRankingRisesWithSubscribers()
        {
            NoYoutubers();
            // Each youtuber is checked alone: 2,000,000 subscribers gives 26, 150,000 gives 11 and
            // 10 gives 0.
            Assert.Equal(26, Youtuber(1, 2000000).GetReverseRanking());
            NoYoutubers();
            Assert.Equal(11, Youtuber(1, 150000).GetReverseRanking());
            NoYoutubers();
            Assert.Equal(0, Youtuber(1, 10).GetReverseRanking());
        }

        [Fact]
        public void ConcertStoriesBookTheRightVenue()
        {
            NoYoutubers();
            // The organizer (id 1) has 100 subscribers and a second youtuber has 50.
            Youtuber(1, 100);
            Youtuber(2, 50);
            dynamic concert = game.New("Concert");
            concert.Id_organizer = 1;

            dynamic openingAct = game.New("StoryEventConcert");
            openingAct.concert = concert;
            // With maxRankingMid set to 1 the opening-act story must book venue type 3.
            openingAct.maxRankingMid = 1;
            openingAct.AcceptStory();
            Assert.Equal(3, (int)openingAct.tipoConcierto);

            // Each pair is a maxRankingSmall value and the venue type expected: 1 books venue 1, 5
            // books venue 2, and both stories must be accepted.
            foreach (var (maxRankingSmall, venue) in new[] { (1, 1), (5, 2) })
            {
                dynamic publico = game.New("StoryEventConcertPublico");
                publico.concert = concert;
                publico.maxRankingSmall = maxRankingSmall;
                publico.AcceptStory();
                Assert.True(publico.accepted);
                Assert.Equal(venue, (int)publico.tipoConcierto);
            }
        }

        [Fact]
        public void TotalLookComparesWithTheChosenColour()
        {
            // Colours 1 and 2 differ, so there is no total look; once Id_color becomes 2 it
            // matches Id_color2 and the outfit counts as one.
            dynamic outfit = game.New("Outfit");
            outfit.Id_color = 1;
            outfit.Id_color2 = 2;
            dynamic maker = game.New("VideoMakerModa");
            Assert.False(maker.IsTotalLook(outfit));
            outfit.Id_color = 2;
            Assert.True(maker.IsTotalLook(outfit));
        }

        [Fact]
        public void NotificationKeepsTheChosenWaitTime()
        {
            dynamic box = game.New("UINotificationBox");
            // Save must leave the notification with the box's wait time of 5, not the
            // notification's own 1.
            box.data.waitTime = 5f;
            dynamic notification = game.New("Notification");
            notification.Waittime = 1f;
            box.Save(notification);
            Assert.Equal(5f, (float)notification.Waittime);
        }

        [Fact]
        public void StationDropdownKeepsTheSelectedStation()
        {
            // With station 2 selected, setPCGroup must show index 2 and record no change event on
            // the dropdown.
            game.Static("UIController", "instance").pc_group_selected = 2;
            dynamic view = game.New("UIVideoCreativity");
            var dropdown = new Dropdown();
            view.dropPCGroups = dropdown;
            view.stations.AddRange(new[] { "1", "2", "3" });
            view.setPCGroup();
            Assert.Equal(2, dropdown.value);
            Assert.Equal(0, dropdown.changes);
        }

        [Fact]
        public void GuestAppearancesNeverLoseSubscribers()
        {
            // Both story types get the same check: a result of -500 leaves 50,000 subscribers
            // unchanged, while a result of 3 must raise the count.
            foreach (string story in new[] { "StoryMakeVideoOutside", "StoryMakeVideoCocinaOutside" })
            {
                dynamic s = game.New(story);
                s.youtuber = game.New("Youtuber");
                s.youtuber.Subscribers = 50000L;
                s.result = -500;
                s.CheckCompleteStory();
                Assert.Equal(50000L, (long)s.youtuber.Subscribers);
                s.result = 3;
                s.CheckCompleteStory();
                Assert.True(s.youtuber.Subscribers > 50000L);
            }
        }

        [Fact]
        public void RadioButtonsStayWhilePointerIsOnTheCard()
        {
            var canvasObject = new GameObject(true);
            var canvas = (Canvas)canvasObject.AddComponent(typeof(Canvas));
            var slot = new GameObject(true);
            slot.transform.parent = canvasObject.transform;
            // The slot is a 100 by 50 rect under the canvas; the pointer tests below are measured
            // against it.
            var rect = (RectTransform)slot.transform;
            rect.width = 100;
            rect.height = 50;
            dynamic card = new GameObject().AddComponent(game.Game.GetType("UIRadioPrefab"));
            card.fullSlot = slot;
            card.buttons = new GameObject();

            // Pointer at (10, 10) is inside the slot, so the buttons stay; at (500, 10) it is
            // outside and they are hidden.
            Input.mousePosition = new Vector3(10, 10, 0);
            card.onPointerExit();
            Assert.True(card.buttons.activeSelf);
            Input.mousePosition = new Vector3(500, 10, 0);
            card.onPointerExit();
            Assert.False(card.buttons.activeSelf);

            // A camera canvas maps the pointer through its camera.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            // With a camera canvas offset by 450, the same pointer at x 500 is expected to map to
            // 50, inside the 100-wide slot, so after re-entering the buttons stay shown.
            canvas.worldCamera = new Camera { offset = new Vector2(450, 0) };
            card.onPointerEnter();
            card.onPointerExit();
            Assert.True(card.buttons.activeSelf);
        }

        [Fact]
        public void IdleCollaboratorStartsANewVideo()
        {
            // An idle collaborator must queue a video for the manager's youtuber, id 7.
            dynamic collaborator = game.New("AI_Colaborator");
            collaborator.manager = game.New("ColaboratorManager");
            collaborator.manager.youtuberID = 7;
            collaborator.NewAction();
            Assert.Equal(7, (int)collaborator.manager.videos[0].youtuberID);

            // Once an action is set, NewAction must not queue another video, so the count stays at
            // 1.
            collaborator.currentAction = new object();
            collaborator.NewAction();
            Assert.Equal(1, (int)collaborator.manager.videos.Count);
        }

        [Fact]
        public void TrophiesWaitUntilHome()
        {
            dynamic trophies = game.New("SubscriberTrophies");
            trophies.youtuber = game.New("Youtuber");
            trophies.youtuber.Subscribers = 200000L;
            // With 200,000 subscribers a trophy is due, but none is awarded while Loader.inHouse
            // is false; it is awarded once inHouse is true.
            game.Game.GetType("Loader").GetField("inHouse").SetValue(null, false);
            trophies.DailyCheck();
            Assert.Equal(0, (int)trophies.awarded);
            game.Game.GetType("Loader").GetField("inHouse").SetValue(null, true);
            trophies.DailyCheck();
            Assert.Equal(1, (int)trophies.awarded);
        }

        [Fact]
        public void EventsThatEndedAreSkipped()
        {
            // Event definition 10 is given a Time of 12, and the current day is set to 3 on the
            // instance Engine.Get returns.
            game.Static("EventDAO", "data")[10] = new DAO.Event_data { Time = 12 };
            dynamic engine = game.Call("Engine", "Get");
            engine.current_day = 3f;
            dynamic events = game.New("Events");
            // Each event is enqueued and processed by its own Update call, so the queue holds one
            // entry per update.
            foreach (var evt in new[]
            {
                new DAO.Event { Id = 1, Id_event = 10, Day = 1 },
                new DAO.Event { Id = 2, Id_event = 10, Day = 5 },
                new DAO.Event { Id = 3, Id_event = 10, Day = 1, Is_game = true },
                new DAO.Event { Id = 4, Id_event = 99, Day = 1 },
            })
            {
                dynamic scheduled = game.New("ScheduledEvent");
                scheduled.evt = evt;
                events.upcoming.Enqueue(scheduled);
                events.Update();
            }
            // Only event 1 is cancelled and counted in notGoing; event 2 (day 5), event 3 (a game
            // event) and event 4 (no data entry for 99) are all attended.
            Assert.Equal(new[] { 1 }, events.cancelled.ToArray());
            Assert.Equal(new[] { 2, 3, 4 }, events.attended.ToArray());
            Assert.Equal(1, (int)engine.narrativa.notGoing);
        }
    }
}
