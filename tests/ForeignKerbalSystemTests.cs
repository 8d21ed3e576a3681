/*
 * Plays scripted games against the Foreign Kerbal System mod through the example host's text
 * commands, such as scene changes, recruiting, waiting in days, setting funds and clicking
 * buttons, then checks the windows, popups, funds, reputation and the system's fields that result.
 * Each test gets a new Host and a new set of overridden static chance fields. Dispose writes the
 * chances back and resets the theme so later tests start clean. Test parallelization is turned off
 * because all tests share the same static chances and UI lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Example;
using KSP.UI.Screens;
using UnityEngine;
using WeldeRa.ForeignKerbalSystem;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test plays a new game through the example's commands; the mod's chances are put back after it.
    /// </summary>
    public class ForeignKerbalSystemTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this snapshot holds the values
        /// the mod had before the constructor zeroes three of them. Dispose restores every public
        /// static field from it, including any chance a test sets to 0 or 1.
        /// </summary>
        private readonly Dictionary<FieldInfo, object> chances = typeof(ForeignKerbalSystem)
            .GetFields(BindingFlags.Public | BindingFlags.Static).ToDictionary(f => f, f => f.GetValue(null));
        private readonly Host host = new Host();

        /// <summary>
        /// Zeroing these three chances keeps random security shutdowns, wall escapes and wall
        /// collapses out of tests that do not set them; tests that need them set them to 1.
        /// </summary>
        public ForeignKerbalSystemTests()
        {
            ForeignKerbalSystem.SecurityDisableChance = 0f;
            ForeignKerbalSystem.WallEscapeChancePerDay = 0f;
            ForeignKerbalSystem.WallBreakChance = 0f;
        }

        public void Dispose()
        {
            foreach (KeyValuePair<FieldInfo, object> chance in chances) chance.Key.SetValue(null, chance.Value);
            // The theme test switches the theme, so resetting it here keeps window titles
            // predictable for the next test.
            Localizer.CurrentTheme = SystemTheme.Friendly;
        }

        /// <summary>
        /// Commands run in order on the same host, so later commands see the state earlier ones
        /// left.
        /// </summary>
        private void Run(params string[] commands)
        {
            foreach (string command in commands) host.Execute(command);
        }

        /// <summary>
        /// Single throws unless exactly one system object exists, so every use also asserts there
        /// is no duplicate.
        /// </summary>
        private static ForeignKerbalSystem System => Object.FindObjectsOfType<ForeignKerbalSystem>().Single();
        /// <summary>
        /// Titles and lines of all open windows are joined into one string, so Contains checks work
        /// whichever window holds the text.
        /// </summary>
        private static string Screen => string.Join("\n", GUI.Windows.SelectMany(w => new[] { w.title }.Concat(w.lines)));
        private static int Popups(string name) => PopupDialog.Spawned.Count(p => p.dialogName == name);

        [Fact]
        public void ThemeWindowSwitchesBothWindowsAndHidesUntilTheMainMenuLoadsAgain()
        {
            Assert.Contains("Friendly (Foreign Kerbals)", Screen);
            Run("click Special");
            Assert.Contains("Special (Grey Kerbals)", Screen);
            // The chosen theme is stored as 1 under this key; 0 is the fallback when the key is
            // missing.
            Assert.Equal(1, PlayerPrefs.GetInt("FKS_Theme", 0));
            Run("click Hide");
            Assert.Empty(GUI.Windows);
            // After hiding, the theme window stays hidden in the space center, and the toolbar
            // window's title follows the chosen theme.
            Run("scene spacecenter", "toolbar");
            Assert.Equal("Mexican KERBAL SYSTEM", GUI.Windows.Single().title);
            // Loading the main menu brings the theme window back so it can be switched again.
            Run("scene mainmenu", "click Friendly");
            Assert.Contains("Friendly (Foreign Kerbals)", Screen);
        }

        [Fact]
        public void RecruitIsRolledOnceAndAForeignOneGivesReputationAndAMessage()
        {
            // Jeb is recruited while the chance is 1 and Bill while it is 0. A count of 1 shows
            // each recruit is rolled once at recruitment and not rolled again later.
            ForeignKerbalSystem.ForeignKerbalChance = 1f;
            Run("scene spacecenter", "recruit Jeb");
            ForeignKerbalSystem.ForeignKerbalChance = 0f;
            Run("recruit Bill");
            Assert.Equal(1, System.GetForeignKerbalCount());
            // Only the foreign recruit adds reputation and posts the message, so the single posted
            // message names Jeb.
            Assert.Equal(2f, Reputation.Instance.reputation);
            Assert.Equal("Recruited Jeb (Foreign Kerbal added)", ScreenMessages.Posted.Single());
        }

        [Fact]
        public void ToolbarButtonOpensAndClosesTheWindowInTheSpaceCenterOnly()
        {
            Run("scene spacecenter", "toolbar");
            Assert.Equal("FOREIGN KERBAL SYSTEM", GUI.Windows.Single().title);
            Assert.Contains("<b>Foreign Kerbals:</b> 0", Screen);
            // A new game starts a full 14 days from the next rogue-group check.
            Assert.Contains("14 days / 0.0 hours", Screen);
            Assert.Contains("<b>Security System:</b> ENABLED", Screen);
            Assert.DoesNotContain("Wall Status", Screen);
            Run("click Build");
            Assert.Contains("<b>Wall Status:</b> INTACT", Screen);
            Assert.Contains("Security Wall constructed.", Screen);
            // 14 − 12.5 leaves 1.5 days. This shows as 1 day and 3.0 hours, which fits the 6-hour
            // day of 21600 seconds used in the LastRogueCheck check further down.
            Run("wait 12.5");
            Assert.Contains("1 days / 3.0 hours", Screen);
            Run("toolbar");
            Assert.Empty(GUI.Windows);
            // The toolbar reopens the window, and Close hides it again.
            Run("toolbar", "click Close");
            Assert.Empty(GUI.Windows);
            // The launcher button exists only in the space center scene.
            Run("scene flight");
            Assert.Empty(ApplicationLauncher.Instance.Buttons);
        }

        [Fact]
        public void ToolbarIconIsThePlaceholderAtTheFirstPathTried()
        {
            Run("scene spacecenter");
            Texture icon = ApplicationLauncher.Instance.Buttons.Single().texture;
            // The expected 38×38 size is the placeholder texture's size.
            Assert.Equal(38, icon.width);
            Assert.Equal(38, icon.height);
        }

        [Fact]
        public void SecuritySystemCanBeDisabledAndReEnabled()
        {
            Run("scene spacecenter", "toolbar", "click Disable");
            Assert.False(System.SecurityEnabled);
            Assert.Contains("<b>Security System:</b> DISABLED", Screen);
            Run("click Re-Enable");
            Assert.True(System.SecurityEnabled);
        }

        [Fact]
        public void RemovingTakesTheFirstForeignCrewMemberNotAboardAVesselFor100Funds()
        {
            // With no foreign crew, Remove reports that none are available before it looks at
            // funds.
            Run("scene spacecenter", "toolbar", "click Remove");
            Assert.Contains("No Foreign Kerbals available.", Screen);
            ForeignKerbalSystem.ForeignKerbalChance = 1f;
            // 99 funds is one short of the 100 a removal costs.
            Run("recruit Jeb", "recruit Bill", "recruit Val", "funds 99", "click Remove");
            Assert.Contains("Not enough Funds.", Screen);
            // Marking Bill as Assigned means he is aboard a vessel, so Remove must skip him.
            HighLogic.CurrentGame.CrewRoster.Crew.Single(k => k.name == "Bill").rosterStatus = ProtoCrewMember.RosterStatus.Assigned;
            // With 1000 funds, the two clicks remove Jeb and then Val at 100 each, leaving 800
            // funds and only Bill.
            Run("funds 1000", "click Remove", "click Remove");
            Assert.Contains("Removed Val.", Screen);
            Assert.Equal("Bill", HighLogic.CurrentGame.CrewRoster.Crew.Single().name);
            Assert.Equal(800, Funding.Instance.Funds);
            // Bill is the only foreign kerbal left and is still skipped, so nothing is charged.
            Run("click Remove");
            Assert.Contains("No Foreign Kerbals available.", Screen);
            Assert.Equal(800, Funding.Instance.Funds);
        }

        [Fact]
        public void WallCostsFiveThousandAndOnlyABrokenOrMissingWallIsBuilt()
        {
            // 4999 funds is one short of the 5000 wall cost.
            Run("scene spacecenter", "toolbar", "funds 4999", "click Build");
            Assert.Contains("Not enough Funds to build the Security Wall.", Screen);
            // The first Build takes 10000 down to 5000. The second one finds the wall intact and
            // charges nothing.
            Run("funds 10000", "click Build", "click Build");
            Assert.Contains("Security Wall is already INTACT.", Screen);
            Assert.Equal(5000, Funding.Instance.Funds);
            // Forcing the wall into a broken state allows a rebuild, which spends the last 5000.
            System.WallBuilt = false;
            System.WallBroken = true;
            Run("click Build");
            Assert.True(System.WallBuilt && !System.WallBroken);
            Assert.Equal(0, Funding.Instance.Funds);
        }

        [Fact]
        public void RogueGroupCheckComesEveryFourteenDaysAndIsQueuedForTheReport()
        {
            ForeignKerbalSystem.RogueEventChance = 1f;
            ForeignKerbalSystem.SecurityInterceptionSuccessChance = 1f;
            // With the event chance at 1, day 13.8 still has no event. The check fires once day 14
            // is reached.
            Run("scene spacecenter", "wait 13.8");
            Assert.Equal("", System.PendingEventName);
            Run("wait 0.2");
            // The funds start at 25000 here, so the difference is the security cost that was paid.
            // Each event name comes with its own cost.
            double paid = 25000 - Funding.Instance.Funds;
            Assert.Contains((System.PendingEventName, paid), new[] { ("Rocket Blueprint Theft", 500.0), ("Weapon Plan Sale", 1400.0), ("Mystery Goo Smuggling", 2300.0) });
            Assert.Equal("Successful", System.PendingSecurityResponse);
            Assert.Equal(paid, System.PendingSecurityCost);
            // A successful interception leaves reputation at zero.
            Assert.Equal(0f, Reputation.Instance.reputation);
        }

        [Fact]
        public void WallMayCollapseEveryTwentyEightDays()
        {
            ForeignKerbalSystem.WallBreakChance = 1f;
            // The wall is built on day 1. Day 28.8 is only 27.8 days later, so it still stands.
            Run("scene spacecenter", "toolbar", "wait 1", "click Build", "wait 27.8");
            Assert.True(System.WallBuilt);
            // Day 29 is 28 days after the build, so the collapse timer counts from when the wall
            // went up.
            Run("wait 0.2");
            Assert.True(System.WallBroken);
            Assert.False(System.WallBuilt);
        }

        [Fact]
        public void WithTheWallUpEachForeignCrewMemberGetsOneEscapeRollADay()
        {
            ForeignKerbalSystem.ForeignKerbalChance = 1f;
            ForeignKerbalSystem.WallEscapeChancePerDay = 1f;
            Run("scene spacecenter", "recruit Jeb", "recruit Bill");
            ForeignKerbalSystem.ForeignKerbalChance = 0f;
            // Jeb and Bill are foreign and Bob is not. With the wall up, one day gives exactly two
            // escape alerts.
            Run("recruit Bob", "toolbar", "click Build", "wait 1");
            Assert.Equal(2, Popups("SecurityAlert"));
            Assert.Equal("A Foreign Kerbal attempted to jump over the Security Wall!", PopupDialog.Spawned.Last().message);
        }

        [Fact]
        public void DailyReportShowsAQueuedEventOnce()
        {
            ForeignKerbalSystem.RogueEventChance = 1f;
            Run("scene spacecenter", "wait 14");
            ForeignKerbalSystem.RogueEventChance = 0f;
            // The event queued on day 14 is reported once over the next three days. After that the
            // pending flag is cleared.
            Run("wait 3");
            Assert.Equal(1, Popups("DailySecurityReport"));
            Assert.Contains("<b>Event:</b> " + System.PendingEventName, PopupDialog.Spawned.Single().message);
            Assert.False(System.HasPendingReport);
        }

        [Fact]
        public void ForeignSetAndPersistentFieldsSurviveScenesWhereTheTimersRunOn()
        {
            ForeignKerbalSystem.ForeignKerbalChance = 1f;
            // The tracking station has no launcher button, yet the wall, the disabled security and
            // Jeb's foreign status must carry over.
            Run("scene spacecenter", "recruit Jeb", "toolbar", "click Build", "click Disable", "scene trackingstation");
            Assert.Empty(ApplicationLauncher.Instance.Buttons);
            ForeignKerbalSystem.RogueEventChance = 1f;
            // In flight the toolbar command opens no window, but the rogue check has still run.
            Run("wait 14", "scene flight", "toolbar");
            ForeignKerbalSystem system = System;
            Assert.Empty(GUI.Windows);
            Assert.Equal(1, system.GetForeignKerbalCount());
            Assert.True(system.WallBuilt);
            Assert.False(system.SecurityEnabled);
            // 14 days × 21600 seconds is 302400 seconds, the time of the last check.
            Assert.Equal(14 * 21600.0, system.LastRogueCheck);
            Assert.Equal("Not deployed (Security Disabled)", system.PendingSecurityResponse);
            Assert.NotEqual("", system.PendingEventName);
        }

        /// <summary>
        /// The rows cover, in order: security enabled and intercepting; enabled but failing;
        /// disabled by a roll; and no funds to pay.
        /// </summary>
        [Theory]
        [InlineData(0f, 1f, 25000.0, "Successful", true)]
        [InlineData(0f, 0f, 25000.0, "Failed", true)]
        [InlineData(1f, 1f, 25000.0, "Not deployed (Security Disabled)", false)]
        [InlineData(0f, 1f, 0.0, "Not deployed (Insufficient Funds)", false)]
        public void SecurityIsPaidWhenEnabledAndAffordableAndThePenaltyLandsUnlessItIntercepts(float disable, float intercept, double funds, string response, bool paid)
        {
            ForeignKerbalSystem.RogueEventChance = 1f;
            ForeignKerbalSystem.SecurityDisableChance = disable;
            ForeignKerbalSystem.SecurityInterceptionSuccessChance = intercept;
            Run("scene spacecenter", "funds " + funds, "wait 14");
            Assert.Equal(response, System.PendingSecurityResponse);
            Assert.Equal(disable == 0f, System.SecurityEnabled);
            // Security was paid exactly when funds dropped below their starting value.
            Assert.Equal(paid, Funding.Instance.Funds < funds);
            Assert.Equal(response == "Successful", Reputation.Instance.reputation == 0f);
            // The reputation loss kept for the report must match the value Reputation ends at.
            Assert.Equal(System.PendingReputationLost, Reputation.Instance.reputation);
        }

        [Fact]
        public void WallWithSecurityUsesTheLowerChance()
        {
            ForeignKerbalSystem.RogueEventChance = 1f;
            ForeignKerbalSystem.WallRogueEventChance = 0f;
            // With the wall built and security on, WallRogueEventChance of 0 is used, so no event
            // fires.
            Run("scene spacecenter", "toolbar", "click Build", "wait 14");
            Assert.Equal("", System.PendingEventName);
            // Once security is disabled, the wall no longer lowers the chance, and
            // RogueEventChance of 1 applies.
            Run("click Disable", "wait 14");
            Assert.NotEqual("", System.PendingEventName);
        }

        [Fact]
        public void WithoutAFundsInstanceRemovalAndWallAreFreeAndSecurityIsNeverDeployed()
        {
            ForeignKerbalSystem.ForeignKerbalChance = 1f;
            ForeignKerbalSystem.RogueEventChance = 1f;
            ForeignKerbalSystem.WallRogueEventChance = 1f;
            // With no Funding instance, Remove and Build go through without charging. Security
            // counts as unaffordable.
            Funding.Instance = null;
            Run("scene spacecenter", "recruit Jeb", "toolbar", "click Remove", "click Build", "wait 14");
            Assert.Empty(HighLogic.CurrentGame.CrewRoster.Crew);
            Assert.True(System.WallBuilt);
            Assert.Equal("Not deployed (Insufficient Funds)", System.PendingSecurityResponse);
        }

        [Fact]
        public void NonCrewKerbalsAreNotCounted()
        {
            ForeignKerbalSystem.ForeignKerbalChance = 1f;
            Run("scene spacecenter");
            // A tourist is added straight to the roster, so the recruit roll is skipped.
            HighLogic.CurrentGame.CrewRoster.Add(new ProtoCrewMember(ProtoCrewMember.KerbalType.Tourist, "Tourist"));
            // IsForeignKerbal accepts the tourist, but GetForeignKerbalCount leaves it out because
            // it is not crew.
            Assert.True(System.IsForeignKerbal(HighLogic.CurrentGame.CrewRoster.Kerbals.Single()));
            Assert.Equal(0, System.GetForeignKerbalCount());
        }
    }
}
