// Stand-in of the game's own assembly, made for running the mods here: the game's state, events,
// money, reputation, crew, time, screen messages, popups, textures and the toolbar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public delegate void Callback();

public class EventVoid
{
    public delegate void OnEvent();

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);

    public void Fire()
    {
        foreach (OnEvent handler in handlers.ToArray()) handler();
    }
}

public class EventData<T>
{
    public delegate void OnEvent(T data);

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) => handlers.Add(evt);
    public void Remove(OnEvent evt) => handlers.Remove(evt);

    public void Fire(T data)
    {
        foreach (OnEvent handler in handlers.ToArray()) handler(data);
    }
}

public static class GameEvents
{
    public static readonly EventData<ProtoCrewMember> onKerbalAdded = new EventData<ProtoCrewMember>();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherDestroyed = new EventVoid();
    public static readonly EventData<Part> onPartWillDie = new EventData<Part>();
}

public class UISkinDef
{
}

/// <summary>
/// Lives for the whole run, so coroutines started on it outlast any scene.
/// </summary>
public class HighLogic : MonoBehaviour
{
    public static HighLogic fetch;
    public static Game CurrentGame;
    public static GameScenes LoadedScene;
    public static GUISkin Skin = new GUISkin();
    public static UISkinDef UISkin = new UISkinDef();

    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;

    private void Awake()
    {
        fetch = this;
    }
}

public class Game
{
    public KerbalRoster CrewRoster = new KerbalRoster();
}

public class ProtoCrewMember
{
    public enum KerbalType
    {
        Crew,
        Applicant,
        Tourist
    }

    public enum RosterStatus
    {
        Available,
        Assigned
    }

    public string name;
    public KerbalType type;
    public RosterStatus rosterStatus;

    public ProtoCrewMember(KerbalType type, string name)
    {
        this.type = type;
        this.name = name;
    }
}

public class KerbalRoster
{
    private readonly List<ProtoCrewMember> kerbals = new List<ProtoCrewMember>();

    public IEnumerable<ProtoCrewMember> Crew => kerbals.Where(k => k.type == ProtoCrewMember.KerbalType.Crew);
    public IEnumerable<ProtoCrewMember> Kerbals => kerbals;

    public void Add(ProtoCrewMember kerbal)
    {
        kerbals.Add(kerbal);
        GameEvents.onKerbalAdded.Fire(kerbal);
    }

    public void Remove(ProtoCrewMember kerbal)
    {
        // Unlike the game, this roster fires no event when a kerbal is removed.
        kerbals.Remove(kerbal);
    }
}

public class Planetarium
{
    public static Planetarium fetch;
    private static double universalTime;

    public static double GetUniversalTime() => universalTime;

    public static void SetUniversalTime(double ut)
    {
        universalTime = ut;
    }
}

public enum TransactionReasons
{
    CrewRecruited,
    ContractPenalty,
    StructureConstruction
}

public class Funding
{
    public static Funding Instance;

    public double Funds;

    /// <summary>
    /// The reason is ignored and no change event fires here, whereas the game raises a
    /// funds-changed event.
    /// </summary>
    public void AddFunds(double value, TransactionReasons reason)
    {
        Funds += value;
    }
}

public class Reputation
{
    public static Reputation Instance;

    public float reputation;

    public float AddReputation(float value, TransactionReasons reason)
    {
        reputation += value;
        return reputation;
    }
}

public enum ScreenMessageStyle
{
    UPPER_LEFT,
    UPPER_CENTER
}

public static class ScreenMessages
{
    /// <summary>
    /// Every message shown, in order.
    /// </summary>
    public static readonly List<string> Posted = new List<string>();

    /// <summary>
    /// The duration and style are ignored; the message is printed and logged rather than shown on
    /// screen.
    /// </summary>
    public static void PostScreenMessage(string message, float duration, ScreenMessageStyle style)
    {
        Posted.Add(message);
        Console.WriteLine("[message] " + message);
    }
}

public class PopupDialog
{
    /// <summary>
    /// Every popup shown, in order.
    /// </summary>
    public static readonly List<PopupDialog> Spawned = new List<PopupDialog>();

    public string dialogName, title, message, button;

    /// <summary>
    /// The anchors, skin and persistAcrossScenes are ignored; the dialog is only recorded and
    /// printed.
    /// </summary>
    public static PopupDialog SpawnPopupDialog(Vector2 anchorMin, Vector2 anchorMax, string dialogName, string title, string message, string buttonMessage, bool persistAcrossScenes, UISkinDef skin)
    {
        PopupDialog dialog = new PopupDialog { dialogName = dialogName, title = title, message = message, button = buttonMessage };
        Spawned.Add(dialog);
        Console.WriteLine("[popup] " + title + "\n" + message + "\n[" + buttonMessage + "]");
        return dialog;
    }
}

public class GameDatabase
{
    public static GameDatabase Instance = new GameDatabase();

    /// <summary>
    /// The GameData folder that textures are read from; the host names it.
    /// </summary>
    public string GameDataPath;

    /// <summary>
    /// The PNG file at url, relative to GameData and without its ending, else null.
    /// </summary>
    public Texture2D GetTexture(string url, bool asNormalMap)
    {
        // asNormalMap is ignored, and the file is read from disk on each call, where the game
        // returns textures it loaded at startup.
        string file = Path.Combine(GameDataPath ?? "", url + ".png");
        if (!File.Exists(file)) return null;
        byte[] png = File.ReadAllBytes(file);
        // The IHDR chunk's width and height, big-endian, follow the signature and chunk header.
        Func<int, int> read = at => png[at] << 24 | png[at + 1] << 16 | png[at + 2] << 8 | png[at + 3];
        return new Texture2D(read(16), read(20));
    }
}

namespace KSP.UI.Screens
{
    public class ApplicationLauncherButton
    {
        internal Callback onTrue, onFalse;
        private bool on;

        public ApplicationLauncher.AppScenes scenes;
        public Texture texture;

        /// <summary>
        /// A click calls onTrue, the next onFalse.
        /// </summary>
        public void Click()
        {
            on = !on;
            (on ? onTrue : onFalse)?.Invoke();
        }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes
        {
            SPACECENTER = 1
        }

        public static ApplicationLauncher Instance = new ApplicationLauncher();

        public readonly List<ApplicationLauncherButton> Buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// The hover and enable callbacks are dropped; only onTrue, onFalse, the scenes and the
        /// texture are kept.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover, Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture)
        {
            ApplicationLauncherButton button = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture };
            Buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button)
        {
            Buttons.Remove(button);
        }
    }
}
