// Stand-in of the game's own assembly, made for running the mods here: the attributes by which
// the game finds the mods' classes, fields, events and actions, and the enums that go with them.
using System;

/// <summary>
/// Holds only four scenes; the game's own enum has more, such as the editor.
/// </summary>
public enum GameScenes
{
    MAINMENU,
    SPACECENTER,
    FLIGHT,
    TRACKSTATION
}

public enum ScenarioCreationOptions
{
    AddToAllGames
}

public enum StartState
{
    None,
    Flying
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPScenario : Attribute
{
    public ScenarioCreationOptions createOptions;
    public GameScenes[] tgtScenes;

    public KSPScenario(ScenarioCreationOptions createOptions, params GameScenes[] tgtScenes)
    {
        this.createOptions = createOptions;
        this.tgtScenes = tgtScenes;
    }
}

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    /// <summary>
    /// Only four startups; the game's enum has others too, such as EveryScene and Instantly.
    /// </summary>
    public enum Startup
    {
        MainMenu,
        SpaceCentre,
        Flight,
        TrackingStation
    }

    public Startup startup;
    public bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
    public bool guiActive;
    public bool guiActiveEditor;
    public string guiName;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPEvent : Attribute
{
    public bool guiActive;
    public string guiName;
    public string category;
}

[AttributeUsage(AttributeTargets.Method)]
public class KSPAction : Attribute
{
    public string guiName;

    public KSPAction(string guiName)
    {
        this.guiName = guiName;
    }
}

public class KSPActionParam
{
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_ChooseOption : Attribute
{
    public string[] options;
}

[AttributeUsage(AttributeTargets.Field)]
public class UI_FloatRange : Attribute
{
    public float minValue;
    public float maxValue;
    public float stepIncrement;
}
