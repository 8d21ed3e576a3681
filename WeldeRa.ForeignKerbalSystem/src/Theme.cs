/*
 * Holds two fixed sets of UI text, one per theme, and picks between them on every read according
 * to a theme number kept in Unity PlayerPrefs. ThemeText is a plain holder of strings and
 * formatting delegates. Localizer builds NormalText and SpecialText once and exposes each entry as
 * a static property or method that goes through Active. Active reads PlayerPrefs on each call, so
 * a change made through CurrentTheme's setter shows in the very next lookup with no reload, and
 * the choice is kept across restarts.
 */
using UnityEngine;

namespace WeldeRa.ForeignKerbalSystem
{
    /// <summary>
    /// Centralized localization and theme management for the Foreign Kerbal mod.
    /// Implements language routing via PlayerPrefs.
    /// </summary>
    public class ThemeText
    {
        // Separate Term Properties for Foreign Kerbals
        public string TermKerbalSingular { get; set; }
        public string TermKerbalPlural { get; set; }

        // --- UI TEXT: Configuration Menu ---
        public string MenuWindowTitle { get; set; }
        public string MenuCurrentThemeLabel { get; set; }
        public string MenuBtnFriendly { get; set; }
        public string MenuBtnSpecial { get; set; }
        public string MenuBtnHide { get; set; }

        // --- UI TEXT: Main Window & Buttons ---
        public string WindowTitle { get; set; }
        /// <summary>
        /// Entries that take arguments are delegates rather than format strings, so each theme
        /// builds its own sentence around the values. Every delegate must be set in both theme
        /// objects, because the Localizer wrappers invoke them directly.
        /// </summary>
        public System.Func<int, string> CounterLabel { get; set; }
        /// <summary>
        /// Days and hours arrive as separate values. Both themes print days with no decimals and
        /// hours with one, so (2.6, 5.0) renders its second line as "3 days / 5.0 hours".
        /// </summary>
        public System.Func<double, double, string> RogueTimerLabel { get; set; }
        /// <summary>
        /// The flag is whether security is on, and true selects ENABLED.
        /// </summary>
        public System.Func<bool, string> SecurityStatusLabel { get; set; }
        public string BtnDeploySecurity { get; set; }
        public string BtnDisableSecurity { get; set; }
        public string BtnReEnableSecurity { get; set; }
        /// <summary>
        /// Both themes format the cost with N0, giving group separators and no decimals, so 12500.7
        /// shows as 12,501 under an English-style culture.
        /// </summary>
        public System.Func<double, string> BtnRemoveKerbal { get; set; }
        public System.Func<double, string> BtnBuildWall { get; set; }
        /// <summary>
        /// Here true means the wall is broken, which is the opposite sense to the flag of
        /// SecurityStatusLabel.
        /// </summary>
        public System.Func<bool, string> WallStatusLabel { get; set; }
        public string BtnClose { get; set; }

        // --- UI TEXT: Messages ---
        public string MsgSecurityDisabled { get; set; }
        public string MsgSecurityActive { get; set; }
        public string MsgSecurityReEnabled { get; set; }
        public string MsgNoKerbalsAvailable { get; set; }
        /// <summary>
        /// This is the general shortage message. The wall has its own separate one in
        /// MsgWallInsufficientFunds.
        /// </summary>
        public string MsgInsufficientFunds { get; set; }
        public System.Func<string, string> MsgKerbalRemoved { get; set; }
        public string MsgWallAlreadyIntact { get; set; }
        public string MsgWallInsufficientFunds { get; set; }
        public string MsgWallConstructed { get; set; }
        public System.Func<string, string> RecruitScreenMsg { get; set; }

        // --- UI TEXT: Security Alert Popup ---
        public string AlertHeader { get; set; }
        public string AlertWallEscapeBody { get; set; }
        public string BtnAcknowledge { get; set; }

        // --- UI TEXT: 24-Hour Report Popup ---
        public string ReportHeader { get; set; }
        /// <summary>
        /// The arguments are the event name, the response text, the cost and the reputation lost,
        /// in that order, and the Localizer wrapper forwards them in the same order.
        /// </summary>
        public System.Func<string, string, double, float, string> ReportBody { get; set; }
    }

    /// <summary>
    /// Static localization registry. Connects to the Theme Menu via PlayerPrefs.
    /// </summary>
    public static class Localizer
    {
        /// <summary>
        /// Current theme state saved to PlayerPrefs allowing instant language updates.
        /// </summary>
        public static SystemTheme CurrentTheme
        {
            // A missing key yields 0, so until a choice is saved the theme is the SystemTheme
            // member whose value is 0. The stored int is cast straight back to the enum.
            get { return (SystemTheme)PlayerPrefs.GetInt("FKS_Theme", 0); }
            set
            {
                // Save writes the preferences to disk at once, so the choice is kept even if the
                // game does not quit normally.
                PlayerPrefs.SetInt("FKS_Theme", (int)value);
                PlayerPrefs.Save();
            }
        }

        /// <summary>
        /// True if the current theme is the "Special" one.
        /// </summary>
        public static bool IsSpecial => CurrentTheme == SystemTheme.Special;

        // --- Initialization of Data Models ---
        public static readonly ThemeText NormalText = new ThemeText
        {
            // Foreign Kerbals Terms
            TermKerbalSingular = "Foreign Kerbal",
            TermKerbalPlural = "Foreign Kerbals",

            // Menu Strings
            MenuWindowTitle = "FKS Theme Configuration",
            MenuCurrentThemeLabel = "<b>Current Theme:</b>\nFriendly (Foreign Kerbals)",
            MenuBtnFriendly = "Friendly",
            MenuBtnSpecial = "Special",
            MenuBtnHide = "Hide (Restarts on Launch)",

            // Main Window & Action Strings
            WindowTitle = "FOREIGN KERBAL SYSTEM",
            CounterLabel = (int count) => string.Format("<b>Foreign Kerbals:</b> {0}", count),
            RogueTimerLabel = (double days, double hours) => string.Format("<b>Next Rogue Group Event:</b>\n{0:F0} days / {1:F1} hours", days, hours),
            SecurityStatusLabel = (bool enabled) => "<b>Security System:</b> " + (enabled ? "ENABLED" : "DISABLED"),
            BtnDeploySecurity = "Deploy Security",
            BtnDisableSecurity = "Disable Security System",
            BtnReEnableSecurity = "Re-Enable Security System",
            BtnRemoveKerbal = (double cost) => string.Format("Remove Foreign Kerbal — {0:N0} Funds", cost),
            BtnBuildWall = (double cost) => string.Format("Build Security Wall ({0:N0} Funds)", cost),
            WallStatusLabel = (bool broken) => "<b>Wall Status:</b> " + (broken ? "BROKEN" : "INTACT"),
            BtnClose = "Close",

            // Messages
            MsgSecurityDisabled = "Security System is currently DISABLED.",
            MsgSecurityActive = "Security System is ACTIVE and ready.",
            MsgSecurityReEnabled = "Security System re-enabled.",
            MsgNoKerbalsAvailable = "No Foreign Kerbals available.",
            MsgInsufficientFunds = "Not enough Funds.",
            MsgKerbalRemoved = (string name) => "Removed " + name + ".",
            MsgWallAlreadyIntact = "Security Wall is already INTACT.",
            MsgWallInsufficientFunds = "Not enough Funds to build the Security Wall.",
            MsgWallConstructed = "Security Wall constructed.",
            RecruitScreenMsg = (string name) => "Recruited " + name + " (Foreign Kerbal added)",

            // Alerts
            AlertHeader = "SECURITY ALERT",
            AlertWallEscapeBody = "A Foreign Kerbal attempted to jump over the Security Wall!",
            BtnAcknowledge = "Acknowledge",

            // Reporting System
            ReportHeader = "DAILY SECURITY REPORT",
            ReportBody = (string eventName, string response, double cost, float repLost) => {
                // The body is built by concatenation, with only cost and reputation going through
                // string.Format. For example, cost 1500 and repLost 2.5 end the text with "1,500
                // Funds" and "Reputation Lost: 2.5". The first line repeats the header as bold
                // text even though ReportHeader holds it separately.
                return "<b>DAILY SECURITY REPORT</b>\n\n" +
                       "A Rogue Group event occurred.\n\n" +
                       "<b>Event:</b> " + eventName + "\n" +
                       "<b>Security Response:</b> " + response + "\n" +
                       string.Format("<b>Security Cost:</b> {0:N0} Funds\n", cost) +
                       string.Format("<b>Reputation Lost:</b> {0}", repLost);
            }
        };

        /// <summary>
        /// This is the second theme's text set. It repeats several NormalText entries word for
        /// word, such as the menu buttons, BtnClose, AlertHeader and ReportHeader, and differs in
        /// the terms, titles, security naming and report wording. Any property added to ThemeText
        /// needs a value in both initializers, or it stays null for that theme.
        /// </summary>
        public static readonly ThemeText SpecialText = new ThemeText
        {
            // Special Theme Terms
            TermKerbalSingular = "Mexican Kerbal",
            TermKerbalPlural = "Mexican Kerbals",

            // Menu Strings
            MenuWindowTitle = "FKS Theme Configuration",
            MenuCurrentThemeLabel = "<b>Current Theme:</b>\nSpecial (Grey Kerbals)",
            MenuBtnFriendly = "Friendly",
            MenuBtnSpecial = "Special",
            MenuBtnHide = "Hide (Restarts on Launch)",

            // Main Window & Action Strings
            WindowTitle = "Mexican KERBAL SYSTEM",
            CounterLabel = (int count) => string.Format("<b>Mexican Kerbals:</b> {0}", count),
            RogueTimerLabel = (double days, double hours) => string.Format("<b>Next Mexican Cartel Attack:</b>\n{0:F0} days / {1:F1} hours", days, hours),
            SecurityStatusLabel = (bool enabled) => "<b>ICE:</b> " + (enabled ? "ENABLED" : "DISABLED"),
            BtnDeploySecurity = "Deploy ICE",
            BtnDisableSecurity = "Disable ICE",
            BtnReEnableSecurity = "Re-Enable ICE",
            BtnRemoveKerbal = (double cost) => string.Format("Deport Mexican Kerbal — {0:N0} Funds", cost),
            BtnBuildWall = (double cost) => string.Format("Build Wall ({0:N0} Funds)", cost),
            WallStatusLabel = (bool broken) => "<b>Wall Status:</b> " + (broken ? "BROKEN" : "INTACT"),
            BtnClose = "Close",

            // Messages
            MsgSecurityDisabled = "ICE is currently DISABLED.",
            MsgSecurityActive = "ICE is ACTIVE and ready.",
            MsgSecurityReEnabled = "ICE re-enabled.",
            MsgNoKerbalsAvailable = "No Mexican Kerbals available.",
            MsgInsufficientFunds = "Not enough Funds.",
            MsgKerbalRemoved = (string name) => "Removed " + name + ".",
            MsgWallAlreadyIntact = "Wall is already INTACT.",
            MsgWallInsufficientFunds = "Not enough Funds to build the Wall.",
            MsgWallConstructed = "Wall constructed/Repaired.",
            RecruitScreenMsg = (string name) => "Recruited " + name + " (Grey Kerbal added)",

            // Alerts
            AlertHeader = "SECURITY ALERT",
            AlertWallEscapeBody = "A Mexican Kerbal attempted to jump over the Wall!",
            BtnAcknowledge = "Acknowledge",

            // Reporting System
            ReportHeader = "DAILY SECURITY REPORT",
            ReportBody = (string eventName, string response, double cost, float repLost) => {
                // The layout is the same as the NormalText body and only the second sentence
                // differs, so any change to the report format has to be made in both places.
                return "<b>DAILY SECURITY REPORT</b>\n\n" +
                       "A Mexican Cartel Attack occurred.\n\n" +
                       "<b>Event:</b> " + eventName + "\n" +
                       "<b>Security Response:</b> " + response + "\n" +
                       string.Format("<b>Security Cost:</b> {0:N0} Funds\n", cost) +
                       string.Format("<b>Reputation Lost:</b> {0}", repLost);
            }
        };

        // --- Quick Access Mappings ---
        public static ThemeText Active => IsSpecial ? SpecialText : NormalText;

        /// <summary>
        /// Each wrapper resolves Active at call time instead of caching it, and so reads
        /// PlayerPrefs once per lookup through CurrentTheme. A caller that keeps a returned string
        /// holds the text of the theme that was current then, while a caller that asks again every
        /// frame follows a theme switch at once.
        /// </summary>
        public static string TermKerbalSingular => Active.TermKerbalSingular;
        public static string TermKerbalPlural => Active.TermKerbalPlural;
        public static string MenuWindowTitle => Active.MenuWindowTitle;
        public static string MenuCurrentThemeLabel => Active.MenuCurrentThemeLabel;
        public static string MenuBtnFriendly => Active.MenuBtnFriendly;
        public static string MenuBtnSpecial => Active.MenuBtnSpecial;
        public static string MenuBtnHide => Active.MenuBtnHide;
        public static string WindowTitle => Active.WindowTitle;
        /// <summary>
        /// Method-shaped wrappers forward their arguments to the active theme's delegate, so
        /// CounterLabel(4) yields that theme's bold counter label followed by 4.
        /// </summary>
        public static string CounterLabel(int count) => Active.CounterLabel(count);
        public static string RogueTimerLabel(double days, double hours) => Active.RogueTimerLabel(days, hours);
        public static string SecurityStatusLabel(bool enabled) => Active.SecurityStatusLabel(enabled);
        public static string BtnDeploySecurity => Active.BtnDeploySecurity;
        public static string BtnDisableSecurity => Active.BtnDisableSecurity;
        public static string BtnReEnableSecurity => Active.BtnReEnableSecurity;
        public static string BtnRemoveKerbal(double cost) => Active.BtnRemoveKerbal(cost);
        public static string BtnBuildWall(double cost) => Active.BtnBuildWall(cost);
        public static string WallStatusLabel(bool broken) => Active.WallStatusLabel(broken);
        public static string BtnClose => Active.BtnClose;
        public static string MsgSecurityDisabled => Active.MsgSecurityDisabled;
        public static string MsgSecurityActive => Active.MsgSecurityActive;
        public static string MsgSecurityReEnabled => Active.MsgSecurityReEnabled;
        public static string MsgNoKerbalsAvailable => Active.MsgNoKerbalsAvailable;
        public static string MsgInsufficientFunds => Active.MsgInsufficientFunds;
        /// <summary>
        /// The name is inserted as given. Because C# string concatenation treats null as empty, a
        /// null name gives "Removed ."
        /// </summary>
        public static string MsgKerbalRemoved(string name) => Active.MsgKerbalRemoved(name);
        public static string MsgWallAlreadyIntact => Active.MsgWallAlreadyIntact;
        public static string MsgWallInsufficientFunds => Active.MsgWallInsufficientFunds;
        public static string MsgWallConstructed => Active.MsgWallConstructed;
        public static string RecruitScreenMsg(string name) => Active.RecruitScreenMsg(name);
        public static string AlertHeader => Active.AlertHeader;
        public static string AlertWallEscapeBody => Active.AlertWallEscapeBody;
        public static string BtnAcknowledge => Active.BtnAcknowledge;
        public static string ReportHeader => Active.ReportHeader;
        /// <summary>
        /// All four arguments are forwarded unchanged to the active theme's ReportBody.
        /// </summary>
        public static string ReportBody(string eventName, string response, double cost, float repLost) => Active.ReportBody(eventName, response, cost, repLost);
    }
}
