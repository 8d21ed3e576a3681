/*
 * Runs a career-wide scenario that randomly tags newly added kerbals as foreign and keeps their
 * names in a set that is saved with the game. Update compares universal time with persisted
 * timestamps to drive four timed checks: rogue group events, wall failure, escape alerts and the
 * daily report. A rogue event writes its outcome into the persisted Pending fields, and the next
 * daily report shows those fields and then clears them. In the Space Center, a toolbar button
 * toggles an IMGUI window whose buttons spend funds to remove a foreign kerbal, build the wall or
 * switch the Security Dispatcher. OnAwake registers the game-event handlers and OnDestroy removes
 * the same three, so the two methods must stay paired.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using KSP.UI.Screens;

namespace WeldeRa.ForeignKerbalSystem
{
    /// <summary>
    /// The scenario exists only in these three scenes, so Update's timers run only there. Because
    /// each check measures elapsed universal time, time spent elsewhere is caught up in a single
    /// firing. For example, after 30 days away the rogue check runs once, not twice.
    /// </summary>
    [KSPScenario(ScenarioCreationOptions.AddToAllGames, GameScenes.SPACECENTER, GameScenes.FLIGHT, GameScenes.TRACKSTATION)]
    public class ForeignKerbalSystem : ScenarioModule
    {
        // Kerbin day = 6 hours = 21600 seconds
        private const double KERBIN_DAY_SECONDS = 21600.0;

        // Probabilities and Random Governors
        public static float ForeignKerbalChance = 0.25f;
        /// <summary>
        /// Reputation added once for each kerbal whose recruit roll comes out foreign.
        /// </summary>
        public static float ForeignRecruitReputation = 2.0f;
        /// <summary>
        /// Rate compared with Random.value in ProcessRogueEventCheck whenever the lower wall rate
        /// does not apply.
        /// </summary>
        public static float RogueEventChance = 0.10f;         // 10% chance every 14 Kerbin days
        /// <summary>
        /// Used instead of RogueEventChance only while security is enabled and the wall is built
        /// and not broken.
        /// </summary>
        public static float WallRogueEventChance = 0.05f;     // 5% chance (halved when Wall is intact)
        
        // Group Event Parameters
        public static float BlueprintTheftReputation = -6.0f;
        /// <summary>
        /// Each event pairs a reputation penalty with a dispatch fee. The fee is charged only if
        /// funds cover the whole amount and security is enabled.
        /// </summary>
        public static double BlueprintTheftBlockCost = 500.0;
        
        /// <summary>
        /// The penalties are negative because they are passed straight to AddReputation.
        /// </summary>
        public static float WeaponPlanReputation = -15.0f;
        public static double WeaponPlanBlockCost = 1400.0;
        
        public static float MysteryGooReputation = -34.0f;
        public static double MysteryGooBlockCost = 2300.0;

        // Disposal Parameters
        public static double ForeignRemovalCost = 100.0;
        
        // Wall Parameters
        public static double WallBuildCost = 5000.0;
        /// <summary>
        /// Rolled only by ProcessWallFailureCheck, which runs only while the wall is intact.
        /// </summary>
        public static float WallBreakChance = 0.5f; // 50% chance per wall check that Wall falls
        public static float WallEscapeChancePerDay = 0.01f; // 1% chance per day per foreign kerbal of an escape alert
        
        // Security Dispatcher Stats
        public static float SecurityInterceptionSuccessChance = 0.87f; // 87% success
        /// <summary>
        /// This roll happens before the event roll, so security can be switched off even on a check
        /// where no event fires.
        /// </summary>
        public static float SecurityDisableChance = 0.001f; // 0.1% chance every rogue event check to disable Security Dispatcher
        
        // Time Intervals (Kerbin days)
        public static double RogueEventIntervalDays = 14.0;
        /// <summary>
        /// Only advances while the wall is intact; BuildWall restarts it.
        /// </summary>
        public static double WallCheckIntervalDays = 28.0;
        public static double EscapeCheckIntervalDays = 1.0;
        public static double DailyReportIntervalDays = 1.0;

        /// <summary>
        /// First choice of icon; OnGUIAppLauncherReady tries other paths, then a stock texture,
        /// when this one is not found.
        /// </summary>
        public static string AppButtonTexturePath = "WELDERAPack/Plugins/KerbalMexicoSimulator/icon";

        // Persistence Fields
        [KSPField(isPersistant = true)]
        public bool WallBuilt = false;
        
        /// <summary>
        /// Together with WallBuilt this gives three states: never built (both false), intact
        /// (built, not broken) and fallen (broken, not built). Only BuildWall clears it.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool WallBroken = false;
        
        /// <summary>
        /// All Last* timestamps are universal time in seconds. Zero means unset, and Start replaces
        /// it with the current time.
        /// </summary>
        [KSPField(isPersistant = true)]
        public double LastRogueCheck = 0.0;
        
        [KSPField(isPersistant = true)]
        public double LastWallCheck = 0.0;
        
        [KSPField(isPersistant = true)]
        public double LastEscapeCheck = 0.0;
        
        [KSPField(isPersistant = true)]
        public double LastDailyReport = 0.0;

        // Daily Report persistent properties
        [KSPField(isPersistant = true)]
        public bool HasPendingReport = false;
        
        /// <summary>
        /// Can be cleared by the random roll in ProcessRogueEventCheck or by the window button, but
        /// only the button sets it back to true.
        /// </summary>
        [KSPField(isPersistant = true)]
        public bool SecurityEnabled = true;
        
        /// <summary>
        /// The Pending fields hold only the latest rogue event; a second event before the next
        /// daily report overwrites the first.
        /// </summary>
        [KSPField(isPersistant = true)]
        public string PendingEventName = "";
        
        [KSPField(isPersistant = true)]
        public string PendingSecurityResponse = "";
        
        [KSPField(isPersistant = true)]
        public double PendingSecurityCost = 0.0;
        
        /// <summary>
        /// Stored as the signed penalty, so it is zero or negative.
        /// </summary>
        [KSPField(isPersistant = true)]
        public float PendingReputationLost = 0.0f;

        // Dynamically stored foreign kerbal hash set (names of foreign Kerbals)
        private HashSet<string> foreignKerbalRoster = new HashSet<string>();

        // UI Components
        private ApplicationLauncherButton appButton;
        /// <summary>
        /// Starting position and size; GUILayout.Window updates it as the player drags. It is not
        /// persisted.
        /// </summary>
        private Rect windowRect = new Rect(100f, 100f, 350f, 420f);
        private bool showUI = false;
        
        /// <summary>
        /// Feedback line in the window; it stays until the next button action replaces it.
        /// </summary>
        private string statusMessage = "";

        public override void OnAwake()
        {
            base.OnAwake();

            // Register KSP events
            GameEvents.onKerbalAdded.Add(OnKerbalRecruited);
            // The kerbal handler does not check how the kerbal was added, so every kerbal reported
            // by onKerbalAdded gets a foreign roll.
            GameEvents.onGUIApplicationLauncherReady.Add(OnGUIAppLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Add(OnGUIAppLauncherDestroyed);
        }

        public void OnDestroy()
        {
            // Without these removals the static game events would keep calling handlers on this
            // destroyed instance after a scene change.
            GameEvents.onKerbalAdded.Remove(OnKerbalRecruited);
            GameEvents.onGUIApplicationLauncherReady.Remove(OnGUIAppLauncherReady);
            GameEvents.onGUIApplicationLauncherDestroyed.Remove(OnGUIAppLauncherDestroyed);

            if (appButton != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(appButton);
            }
        }

        public void Start()
        {
            double now = Planetarium.GetUniversalTime();
            // A zero timestamp marks a new game, so each first check comes one full interval after
            // this moment. Values loaded from a save are kept, so elapsed time carries over.
            if (LastRogueCheck <= 0) LastRogueCheck = now;
            if (LastWallCheck <= 0) LastWallCheck = now;
            if (LastEscapeCheck <= 0) LastEscapeCheck = now;
            if (LastDailyReport <= 0) LastDailyReport = now;
        }

        public void Update()
        {
            // Guards against running before the planetarium exists, when universal time is not
            // available yet.
            if (Planetarium.fetch == null) return;

            double now = Planetarium.GetUniversalTime();
            
            // Check Rogue Events (14 Kerbin days interval)
            if (now - LastRogueCheck >= RogueEventIntervalDays * KERBIN_DAY_SECONDS)
            {
                // The timestamp is reset to now rather than advanced by one interval. After a
                // 40-day warp this fires once, and the next check is 14 days from that moment.
                LastRogueCheck = now;
                ProcessRogueEventCheck();
            }

            // Wall Periodic Interval (28 Kerbin days interval)
            if (WallBuilt && !WallBroken && (now - LastWallCheck >= WallCheckIntervalDays * KERBIN_DAY_SECONDS))
            {
                // The condition needs the wall intact; a fallen wall stops both wall timers until
                // it is rebuilt.
                LastWallCheck = now;
                ProcessWallFailureCheck();
            }

            // Wall Daily Escape Interval (1 Kerbin day interval)
            if (WallBuilt && !WallBroken && (now - LastEscapeCheck >= EscapeCheckIntervalDays * KERBIN_DAY_SECONDS))
            {
                // Escape alerts are rolled only while the wall is intact.
                LastEscapeCheck = now;
                ProcessWallEscapeCheck();
            }
            
            // Daily Report Interval (1 Kerbin day interval)
            if (now - LastDailyReport >= DailyReportIntervalDays * KERBIN_DAY_SECONDS)
            {
                // Runs every day, but a popup appears only when a rogue event has left a pending
                // report.
                LastDailyReport = now;
                ProcessDailyReportDispatch();
            }
        }

        private void OnKerbalRecruited(ProtoCrewMember kerbal)
        {
            if (kerbal == null) return;
            
            // 25% chance roll on adding new kerbal
            bool isForeign = UnityEngine.Random.value <= ForeignKerbalChance;
            // Random.value can be 0 or 1, and the <= test passes on exactly 0.25 as well.
            SetForeignKerbal(kerbal, isForeign);

            if (isForeign)
            {
                // Reward
                if (Reputation.Instance != null)
                {
                    Reputation.Instance.AddReputation(ForeignRecruitReputation, TransactionReasons.CrewRecruited);
                }
                
                // Shows a short notice for 5 seconds; the text comes from Localizer.
                ScreenMessages.PostScreenMessage(Localizer.RecruitScreenMsg(kerbal.name), 5f, ScreenMessageStyle.UPPER_LEFT);
            }
        }

        // Checks current foreign kerbals
        public int GetForeignKerbalCount()
        {
            // Counts from the live game roster, so names left in the set for kerbals no longer in
            // Crew are ignored. Only the Crew type is counted, which leaves out tourists and other
            // types.
            if (HighLogic.CurrentGame == null || HighLogic.CurrentGame.CrewRoster == null) return 0;

            int count = 0;
            foreach (ProtoCrewMember pcm in HighLogic.CurrentGame.CrewRoster.Crew)
            {
                // Active roster Kerbals only
                if (pcm.type == ProtoCrewMember.KerbalType.Crew && IsForeignKerbal(pcm))
                {
                    count++;
                }
            }
            return count;
        }

        public bool IsForeignKerbal(ProtoCrewMember pcm)
        {
            if (pcm == null) return false;
            // Foreign status is keyed by name only, so two kerbals with the same name share it.
            return foreignKerbalRoster.Contains(pcm.name);
        }

        public void SetForeignKerbal(ProtoCrewMember pcm, bool status)
        {
            if (pcm == null) return;
            
            if (status)
            {
                // HashSet.Add ignores a name that is already present.
                foreignKerbalRoster.Add(pcm.name);
            }
            else
            {
                foreignKerbalRoster.Remove(pcm.name);
            }
        }

        private void ProcessRogueEventCheck()
        {
            // Before running the event, roll the 0.1% chance to silently disable the Security Dispatcher
            if (UnityEngine.Random.value <= SecurityDisableChance)
            {
                // The switch-off persists and is silent; the player only sees it in the window or
                // as the "Security Disabled" response in a later report.
                SecurityEnabled = false;
            }

            // Example: security on and wall intact gives 0.05; if any of the three conditions
            // fails, the rate is 0.10.
            float chance = (SecurityEnabled && WallBuilt && !WallBroken) ? WallRogueEventChance : RogueEventChance;
            
            // Most checks end here, with no event and no report queued.
            if (UnityEngine.Random.value > chance) return;

            // Rogue group event triggered!
            int eventType = UnityEngine.Random.Range(0, 3);
            string eventName = "";
            float repPenalty = 0f;
            double blockCost = 0.0;

            // Random.Range with int arguments excludes the upper bound, so the three cases 0, 1
            // and 2 are equally likely.
            switch (eventType)
            {
                case 0:
                    eventName = "Rocket Blueprint Theft";
                    repPenalty = BlueprintTheftReputation;
                    blockCost = BlueprintTheftBlockCost;
                    break;
                case 1:
                    eventName = "Weapon Plan Sale";
                    repPenalty = WeaponPlanReputation;
                    blockCost = WeaponPlanBlockCost;
                    break;
                case 2:
                    eventName = "Mystery Goo Smuggling";
                    repPenalty = MysteryGooReputation;
                    blockCost = MysteryGooBlockCost;
                    break;
            }

            ExecuteRogueGroupEvent(eventName, repPenalty, blockCost);
        }

        private void ExecuteRogueGroupEvent(string eventName, float repPenalty, double blockCost)
        {
            bool deployed = false;
            bool success = false;
            double cost = 0;

            // Funds must cover the whole fee. Where Funding.Instance is null, the dispatcher is
            // never deployed and the full penalty applies.
            if (SecurityEnabled && Funding.Instance != null && Funding.Instance.Funds >= blockCost)
            {
                // The fee is charged as soon as the dispatcher deploys, before the interception
                // roll, so it is spent even when the interception fails.
                Funding.Instance.AddFunds(-blockCost, TransactionReasons.ContractPenalty);
                deployed = true;
                cost = blockCost;

                // 87% Security Dispatcher interception chance
                if (UnityEngine.Random.value <= SecurityInterceptionSuccessChance)
                {
                    success = true;
                }
            }

            // Prepare report variables to be dispatched with the next daily report
            string securityResponse = "";
            float totalRepPenalty = 0;

            // Outcomes: deployed and successful costs the fee only; deployed and failed costs the
            // fee and the penalty; not deployed costs the penalty only. For example, a Weapon Plan
            // Sale with 1000 funds cannot pay 1400, so reputation drops by 15 and the recorded
            // cost is 0.
            if (deployed)
            {
                if (success)
                {
                    securityResponse = "Successful";
                    totalRepPenalty = 0;
                }
                else
                {
                    securityResponse = "Failed";
                    totalRepPenalty = repPenalty;
                    
                    if (Reputation.Instance != null)
                    {
                        Reputation.Instance.AddReputation(repPenalty, TransactionReasons.ContractPenalty);
                    }
                }
            }
            else
            {
                // The response names the reason the dispatcher stayed home. Security is checked
                // first, so with security off the reason given is never funds.
                securityResponse = SecurityEnabled ? "Not deployed (Insufficient Funds)" : "Not deployed (Security Disabled)";
                totalRepPenalty = repPenalty;

                if (Reputation.Instance != null)
                {
                    Reputation.Instance.AddReputation(repPenalty, TransactionReasons.ContractPenalty);
                }
            }

            // Queue for the daily report dispatch
            HasPendingReport = true;
            // These fields are persisted, so a queued report survives saving and reloading until
            // the daily dispatch shows it.
            PendingEventName = eventName;
            PendingSecurityResponse = securityResponse;
            PendingSecurityCost = cost;
            PendingReputationLost = totalRepPenalty;
        }

        private void ProcessWallFailureCheck()
        {
            // 50% chance every 28 days that the Wall falls (fails)
            if (UnityEngine.Random.value <= WallBreakChance)
            {
                // Clearing WallBuilt along with setting WallBroken makes both wall conditions in
                // Update false until BuildWall runs.
                WallBroken = true;
                WallBuilt = false;
            }
        }

        private void ProcessWallEscapeCheck()
        {
            // Each foreign kerbal rolls on its own, so several popups can appear on the same day.
            // With 10 foreign kerbals, about 0.1 alerts are expected per day.
            int rogueCount = GetForeignKerbalCount();
            for (int i = 0; i < rogueCount; i++)
            {
                // 1% chance per day per foreign kerbal of an escape alert
                if (UnityEngine.Random.value <= WallEscapeChancePerDay)
                {
                    // Notify player immediately in a popup modal dialog
                    string header = Localizer.AlertHeader;
                    string body = Localizer.AlertWallEscapeBody;
                    // The alert is only a popup; it does not change the roster or the count.
                    PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), "SecurityAlert", header, body, Localizer.BtnAcknowledge, false, HighLogic.UISkin);
                }
            }
        }

        private void ProcessDailyReportDispatch()
        {
            // Nothing to show unless ExecuteRogueGroupEvent has queued a report since the last
            // dispatch.
            if (!HasPendingReport) return;

            // Dispatch the daily report popup
            string header = Localizer.ReportHeader;
            string body = Localizer.ReportBody(PendingEventName, PendingSecurityResponse, PendingSecurityCost, PendingReputationLost);

            PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), "DailySecurityReport", header, body, Localizer.BtnClose, false, HighLogic.UISkin);
            
            // Cleared after showing, so each queued event is reported once.
            HasPendingReport = false;
        }

        private void OnGUIAppLauncherReady()
        {
            // The button is created only in the Space Center; in the other scenes the scenario
            // runs without a button.
            if (HighLogic.LoadedScene != GameScenes.SPACECENTER) return;

            if (appButton == null)
            {
                // Tries each path in turn and falls back to a stock texture, so a button is still
                // added when none of the mod's icons load.
                Texture2D tex = GameDatabase.Instance.GetTexture(AppButtonTexturePath, false);
                if (tex == null)
                {
                    tex = GameDatabase.Instance.GetTexture("WELDERAPack/Plugins/KerbalMexicoSimulator/btn_icon", false);
                }
                if (tex == null)
                {
                    tex = GameDatabase.Instance.GetTexture("WELDERAPack/Plugins/KerbalMexicoSimulator/texture", false);
                }
                if (tex == null)
                {
                    tex = GameDatabase.Instance.GetTexture("Squad/Toolbar/btn_kspedia", false);
                }

                // Both the on and off callbacks call ToggleUI, so every click flips showUI.
                appButton = ApplicationLauncher.Instance.AddModApplication(
                    delegate { ToggleUI(); },
                    delegate { ToggleUI(); },
                    null, null, null, null,
                    ApplicationLauncher.AppScenes.SPACECENTER,
                    tex
                );
            }
        }

        private void OnGUIAppLauncherDestroyed()
        {
            if (appButton != null)
            {
                ApplicationLauncher.Instance.RemoveModApplication(appButton);
                // Cleared so the next ready event creates a fresh button.
                appButton = null;
            }
        }

        private void ToggleUI()
        {
            showUI = !showUI;
        }

        public void OnGUI()
        {
            // OnGUI runs on every GUI event; the window is drawn only while it is toggled on and
            // the Space Center is loaded.
            if (!showUI || HighLogic.LoadedScene != GameScenes.SPACECENTER) return;

            GUI.skin = HighLogic.Skin;
            // The instance ID gives this window an ID that other IMGUI windows do not share.
            windowRect = GUILayout.Window(GetInstanceID(), windowRect, DrawWindow, Localizer.WindowTitle);
        }

        private void DrawWindow(int windowID)
        {
            GUILayout.BeginVertical();
            
            // Recounted on every GUI event, so the label follows roster changes immediately.
            int kerbalsCount = GetForeignKerbalCount();
            GUILayout.Label(Localizer.CounterLabel(kerbalsCount));

            // Calculate time remaining before next random event
            double now = Planetarium.GetUniversalTime();
            // Example: 3.5 days left is 75600 s, which shows 3 whole days and 3 hours within the day.
            double nextRogueTime = LastRogueCheck + (RogueEventIntervalDays * KERBIN_DAY_SECONDS);
            double secondsRemaining = nextRogueTime - now;
            // Clamped because an overdue check shows as zero until Update next runs it.
            if (secondsRemaining < 0) secondsRemaining = 0;

            double daysRemaining = Math.Floor(secondsRemaining / KERBIN_DAY_SECONDS);
            double hoursRemainingInDay = (secondsRemaining % KERBIN_DAY_SECONDS) / 3600.0;

            GUILayout.Label(Localizer.RogueTimerLabel(daysRemaining, hoursRemainingInDay));
            GUILayout.Space(5);

            // Security Dispatcher status and toggle
            GUILayout.Label(Localizer.SecurityStatusLabel(SecurityEnabled));
            if (SecurityEnabled)
            {
                // Toggling security is free, and it is the only way to bring the dispatcher back
                // after the random switch-off.
                if (GUILayout.Button(Localizer.BtnDisableSecurity))
                {
                    SecurityEnabled = false;
                    statusMessage = Localizer.MsgSecurityDisabled;
                }
            }
            else
            {
                if (GUILayout.Button(Localizer.BtnReEnableSecurity))
                {
                    SecurityEnabled = true;
                    statusMessage = Localizer.MsgSecurityReEnabled;
                }
            }
            GUILayout.Space(5);

            // Action 1: Remove 1 Kerbal (Cost 100)
            if (GUILayout.Button(Localizer.BtnRemoveKerbal(ForeignRemovalCost)))
            {
                RemoveOneForeignKerbal();
            }

            // Action 2: Build Wall (Cost 5000)
            if (GUILayout.Button(Localizer.BtnBuildWall(WallBuildCost)))
            {
                BuildWall();
            }
            
            // Shows the wall's state only after it has been built at least once.
            if (WallBuilt || WallBroken)
            {
                GUILayout.Label(Localizer.WallStatusLabel(WallBroken));
            }

            if (!string.IsNullOrEmpty(statusMessage))
            {
                GUILayout.Space(5);
                // Uses an IMGUI rich-text tag to colour the message.
                GUILayout.Label("<color=yellow>" + statusMessage + "</color>");
            }

            if (GUILayout.Button(Localizer.BtnClose))
            {
                showUI = false;
            }

            GUILayout.EndVertical();
            // Called last so the whole window can be dragged.
            GUI.DragWindow();
        }

        private void RemoveOneForeignKerbal()
        {
            // This count includes kerbals assigned to vessels, so it can pass when the loop below
            // finds no one. In that case the no-kerbals message is shown instead.
            if (GetForeignKerbalCount() <= 0)
            {
                statusMessage = Localizer.MsgNoKerbalsAvailable;
                return;
            }

            // Without a Funding instance the funds check and the fee are both skipped, and removal
            // is free.
            if (Funding.Instance != null && Funding.Instance.Funds < ForeignRemovalCost)
            {
                statusMessage = Localizer.MsgInsufficientFunds;
                return;
            }

            // Find the first foreign kerbal
            ProtoCrewMember toRemove = null;
            // Removes the first match in roster order, with the filter GetForeignKerbalCount uses,
            // skipping kerbals who are aboard a vessel.
            foreach (ProtoCrewMember pcm in HighLogic.CurrentGame.CrewRoster.Crew)
            {
                if (pcm.type == ProtoCrewMember.KerbalType.Crew && IsForeignKerbal(pcm) && pcm.rosterStatus != ProtoCrewMember.RosterStatus.Assigned)
                {
                    toRemove = pcm;
                    break;
                }
            }

            if (toRemove != null)
            {
                if (Funding.Instance != null)
                {
                    // The fee is charged before the kerbal is removed from the set and the roster.
                    Funding.Instance.AddFunds(-ForeignRemovalCost, TransactionReasons.CrewRecruited);
                }

                // Remove from persistent Set first
                foreignKerbalRoster.Remove(toRemove.name);

                // Remove kerbal from the active roster
                HighLogic.CurrentGame.CrewRoster.Remove(toRemove);
                
                // The name can still be read from the removed object.
                statusMessage = Localizer.MsgKerbalRemoved(toRemove.name);
            }
            else
            {
                statusMessage = Localizer.MsgNoKerbalsAvailable;
            }
        }

        private void BuildWall()
        {
            // Building is allowed when the wall was never built or has fallen.
            if (WallBuilt && !WallBroken)
            {
                statusMessage = Localizer.MsgWallAlreadyIntact;
                return;
            }

            if (Funding.Instance != null && Funding.Instance.Funds < WallBuildCost)
            {
                statusMessage = Localizer.MsgWallInsufficientFunds;
                return;
            }

            if (Funding.Instance != null)
            {
                Funding.Instance.AddFunds(-WallBuildCost, TransactionReasons.StructureConstruction);
            }

            WallBuilt = true;
            WallBroken = false;
            // Restarts the failure timer so the first break roll comes a full 28 days after
            // building.
            LastWallCheck = Planetarium.GetUniversalTime();
            statusMessage = Localizer.MsgWallConstructed;
        }

        public override void OnSave(ConfigNode node)
        {
            base.OnSave(node);

            // The set is written as a child node with one repeated ForeignName value per kerbal.
            ConfigNode rosterNode = node.AddNode("FOREIGN_KERBAL_ROSTER");
            foreach (string name in foreignKerbalRoster)
            {
                rosterNode.AddValue("ForeignName", name);
            }
        }

        public override void OnLoad(ConfigNode node)
        {
            base.OnLoad(node);

            // Clearing first keeps names from a previously loaded game from mixing into this one.
            foreignKerbalRoster.Clear();

            if (node.HasNode("FOREIGN_KERBAL_ROSTER"))
            {
                ConfigNode rosterNode = node.GetNode("FOREIGN_KERBAL_ROSTER");
                string[] values = rosterNode.GetValues("ForeignName");
                if (values != null)
                {
                    foreach (string name in values)
                    {
                        // Duplicate names in the save collapse into a single entry.
                        foreignKerbalRoster.Add(name);
                    }
                }
            }
        }
    }
}
