using System;
using System.Linq;
using Example;
using UnityEngine;
using WELDERA;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>
    /// Each test flies a new game through the example's commands.
    /// </summary>
    public class BombTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test drives its own Host.
        /// </summary>
        private readonly Host host = new Host();

        public BombTests()
        {
            // Blasts of an earlier test are more than 0.3 s old before this one starts.
            host.Execute("fly 0.4");
        }

        private void Run(params string[] commands)
        {
            foreach (string command in commands) host.Execute(command);
        }

        /// <summary>
        /// This returns null once the named part is destroyed, which Gone relies on. Dropped
        /// expects the part to still exist.
        /// </summary>
        private static Part Part(string name) => Object.FindObjectsOfType<Part>().FirstOrDefault(p => p.name == name);
        private static bool Dropped(string name) => Part(name).vessel != FlightGlobals.ActiveVessel;
        private static bool Gone(string name) => Part(name) == null;

        /// <summary>
        /// Invariant formatting keeps a decimal point under any culture, so the space-separated
        /// command arguments parse the same everywhere.
        /// </summary>
        private static string At(Vector3 v) => FormattableString.Invariant($"{v.x} {v.y} {v.z}");

        /// <summary>
        /// This ignores height, so a bomblet at (3, 7, 4) is 5 m from an epicenter at (0, 0, 0).
        /// </summary>
        private static float Horizontal(Vector3d a, Vector3 b) => new Vector3((float)a.x - b.x, 0, (float)a.z - b.z).magnitude;

        [Fact]
        public void OnStartSilencesThePartAndShowsTheControlsOnTheActiveVessel()
        {
            Run("scene flight", "bomb b1", "cluster c1");
            foreach (Part part in new[] { Part("b1"), Part("c1") })
            {
                AudioSource audio = part.GetComponentsInChildren<AudioSource>().Single();
                ParticleSystem particles = part.GetComponentsInChildren<ParticleSystem>().Single();
                Assert.False(audio.isPlaying || audio.playOnAwake || particles.isPlaying || particles.main.playOnAwake);
            }
            Assert.Contains("AERO ORDNANCE Controls", ScreenMessages.Posted[0]);
            Assert.Contains("NOVA CLUSTER CONTROLS", ScreenMessages.Posted[1]);
        }

        [Fact]
        public void AltOneDropsTheFirstUndroppedAndAltTwoAllTheRest()
        {
            // Alt+1 releases the first undropped bomb and the first undropped cluster together.
            // The cluster's message is the last posted and shows the scene's 600 m.
            Run("scene flight 600", "bomb b1", "bomb b2", "bomb b3", "cluster c1", "cluster c2", "press alt+1");
            Assert.True(Dropped("b1") && Dropped("c1"));
            Assert.False(Dropped("b2") || Dropped("c2"));
            Assert.Equal("<color=#FF9900>Cluster Released! (Drop Altitude: 600m)</color>", ScreenMessages.Posted.Last());
            Run("press alt+2");
            Assert.True(Dropped("b2") && Dropped("b3") && Dropped("c2"));
            // Contains rather than Last, since more than one message may follow alt+2. The count
            // of 2 matches b2 and b3.
            Assert.Contains("<color=#FF9900>ALL BOMBS RELEASED! (2 dropped)</color>", ScreenMessages.Posted);
        }

        [Fact]
        public void RightClickEventsAndActionGroupsDropAndDetonate()
        {
            // A radius of 1 keeps each blast from reaching the other payloads, so each survives
            // until its own detonate command.
            Run("scene flight", "bomb b1", "bomb b2", "cluster c1", "set b1 explosionradius 1", "set b2 explosionradius 1",
                "menu b1 Drop Bomb", "action b2 Drop Bomb", "menu c1 Drop Cluster Bomb");
            Assert.True(Dropped("b1") && Dropped("b2") && Dropped("c1"));
            Run("menu b1 Detonate Bomb");
            Assert.True(Gone("b1") && !Gone("b2"));
            Run("action b2 Detonate Bomb");
            Assert.True(Gone("b2") && !Gone("c1"));
            Run("menu c1 Detonate Cluster");
            Assert.True(Gone("c1"));
        }

        [Theory]
        [InlineData("Impact", -2, 1)]
        [InlineData("Proximity", 48, 50)]
        public void DroppedBombDetonatesOnImpactOrWithinItsProximityDistance(string mode, double lowest, double highest)
        {
            // From 300 m with a 50 m proximity distance, a proximity blast must happen between 48
            // and 50 m up. An impact blast must happen near the ground.
            Run("scene flight 300", "bomb b1", "set b1 triggerMode " + mode, "set b1 proximityDistance 50", "menu b1 Drop Bomb", "fly 10");
            Assert.True(Gone("b1"));
            Assert.InRange(FXMonger.Explosions[0].y, lowest, highest);
        }

        [Fact]
        public void BombBlastFallsOffToItsRadiusAndExplodesPartsBuildingsAndOtherBombs()
        {
            // The blast must reach near and hall but not far or shed, and it must set off b2 as
            // well.
            Run("scene flight 100", "bomb b1", "bomb b2", "target near 0 0 0", "target far 0 98 395",
                "building hall 0 0 0", "building shed 300 0 0", "action b1 Detonate Bomb");
            Assert.True(Gone("b1") && Gone("b2") && Gone("near"));
            Assert.False(Gone("far"));
            DestructibleBuilding[] buildings = Object.FindObjectsOfType<DestructibleBuilding>();
            Assert.True(buildings.Single(b => b.name == "hall").IsDestroyed);
            Assert.False(buildings.Single(b => b.name == "shed").IsDestroyed);
            Assert.Contains(new Vector3d(6, 98, 0), FXMonger.Explosions);

            // Another second of flight must add effects and move the camera, so the blast keeps
            // acting after the frame it went off.
            int effects = FXMonger.Explosions.Count;
            Vector3 camera = Camera.main.transform.position;
            Run("fly 1");
            Assert.True(FXMonger.Explosions.Count > effects);
            Assert.NotEqual(camera, Camera.main.transform.position);
        }

        [Fact]
        public void ClusterScattersSixteenBombletsWithinItsRadiusThatBreakPartsAndBuildings()
        {
            // Seed 1 makes the scatter repeatable. A scatter factor of 0.05 at 1000 m gives a 50 m
            // radius, and bomblets land between a quarter of it (12.5 m) and all of it, with 0.1 m
            // slack.
            Run("seed 1", "scene flight 1000", "cluster c1", "set c1 scatterFactor 0.05", "set c1 lbsvalue 3000", "menu c1 Drop Cluster Bomb");
            Vector3 epicenter = Part("c1").transform.position;
            // The two targets differ only in their last argument; one must break and the other
            // survive.
            Run("target weak " + At(epicenter) + " 1", "target strong " + At(epicenter) + " 200", "building hall " + At(epicenter), "menu c1 Detonate Cluster");
            Vector3 camera = Camera.main.transform.position;
            Run("fly 1");
            Assert.Equal(16, FXMonger.Explosions.Count);
            Assert.All(FXMonger.Explosions, e => Assert.InRange(Horizontal(e, epicenter), 12.4f, 50.1f));
            Assert.True(Gone("weak"));
            Assert.False(Gone("strong"));
            Assert.True(Object.FindObjectsOfType<DestructibleBuilding>().Single().IsDestroyed);
            Assert.NotEqual(camera, Camera.main.transform.position);
        }

        [Fact]
        public void PayloadDestroyedByAnythingElseDetonatesOnlyInFlight()
        {
            Run("scene flight", "bomb b1", "cluster c1");
            // With FlightGlobals not ready, b1's destruction must produce no effect. c1's later
            // one, in flight, must.
            FlightGlobals.ready = false;
            Part("b1").explode();
            FlightGlobals.ready = true;
            Run("fly 1");
            Assert.Empty(FXMonger.Explosions);
            Part("c1").explode();
            Run("fly 1");
            Assert.NotEmpty(FXMonger.Explosions);
        }

        [Fact]
        public void TwoBlastsWithinAThirdOfASecondAddUpWhereOneFallsShort()
        {
            // At (3, 623, 0) a single blast leaves t standing.
            Run("scene flight", "bomb b1", "target t 3 623 0", "action b1 Detonate Bomb");
            Assert.False(Gone("t"));
            // The second instance's constructor flies 0.4 s, so the first blast is too old to add
            // to the next ones. There, b1's blast sets off b2, and the two together must destroy
            // t.
            BombTests second = new BombTests();
            second.Run("scene flight", "bomb b1", "bomb b2", "target t 3 623 0", "action b1 Detonate Bomb");
            Assert.True(Gone("b2") && Gone("t"));
        }

        [Fact]
        public void ImpactIsIgnoredWhileTheCollidersAreOffAfterTheDrop()
        {
            // From 10 m the bomb is on the ground within 1.9 s yet survives. Only 2.1 s after the
            // drop does impact count.
            Run("scene flight 10", "bomb b1", "menu b1 Drop Bomb", "fly 1.9");
            Assert.True(Part("b1").transform.position.y < 1);
            Assert.False(Gone("b1"));
            Run("fly 0.2");
            Assert.True(Gone("b1"));
        }

        [Theory]
        [InlineData("bomb", "Drop Bomb")]
        [InlineData("cluster", "Drop Cluster Bomb")]
        public void ProximityIsArmedOnlyOnceTheCollidersAreBackAfterTheDrop(string payload, string drop)
        {
            Run("scene flight", payload + " p1", payload + " p2", "set p1 triggerMode Proximity");
            // The second payload hangs 4 m under the first, within its proximity distance.
            Part("p2").transform.position = Part("p1").transform.position + new Vector3(0, -4, 0);
            // One second after the drop the colliders are still off, so p1 must not fire on p2 and
            // p2 must not be hit.
            Run("menu p1 " + drop, "fly 1");
            Assert.False(Gone("p1") || Gone("p2"));
        }

        [Fact]
        public void ProximityRayThatMeetsOnlyTheBombsOwnColliderIsIgnored()
        {
            Run("scene flight", "bomb b1", "set b1 triggerMode Proximity");
            // This collider sits 3 m under the bomb and belongs to it, so the proximity ray must
            // skip it.
            GameObject fin = new GameObject("fin");
            fin.transform.parent = Part("b1").transform;
            fin.transform.localPosition = new Vector3(0, -3, 0);
            fin.AddComponent<Collider>();
            Run("menu b1 Drop Bomb", "fly 3");
            Assert.False(Gone("b1"));
        }

        [Theory]
        [InlineData("2000", "0.5", 500f)]
        [InlineData("20", "0.05", 15f)]
        public void ScatterRadiusStaysBetweenFifteenAndFiveHundredMetres(string altitude, string scatterFactor, float radius)
        {
            // 2000 × 0.5 = 1000 m is held to 500 m, and 20 × 0.05 = 1 m is raised to 15 m.
            Run($"scene flight {altitude}", "cluster c1", $"set c1 scatterFactor {scatterFactor}", "menu c1 Drop Cluster Bomb");
            Vector3 epicenter = Part("c1").transform.position;
            Run("menu c1 Detonate Cluster", "fly 1");
            Assert.All(FXMonger.Explosions, e => Assert.InRange(Horizontal(e, epicenter), radius * 0.25f - 0.1f, radius + 0.1f));
        }

        [Theory]
        [InlineData(600f, "1000", "600m")]
        [InlineData(-1f, "1000", "1000m")]
        [InlineData(1500f, "1000", "1000m")]
        [InlineData(5f, "5", "15m")]
        public void DropAltitudeIsTheHeightOverTheGroundElseTheAltitudeAndAtLeastFifteenMetres(float height, string altitude, string shown)
        {
            // Height over the ground is used when it is positive and below the altitude: 600 under
            // 1000 shows 600. Both -1 and 1500 fall back to 1000, and 5 is raised to 15.
            Run($"scene flight {altitude}", "cluster c1");
            FlightGlobals.ActiveVessel.heightFromTerrain = height;
            Run("menu c1 Drop Cluster Bomb");
            Assert.Contains("(Drop Altitude: " + shown + ")", ScreenMessages.Posted.Last());
        }
    }
}
