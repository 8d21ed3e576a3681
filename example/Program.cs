// The game's part for the two mods: loads them into scenes, saves and loads their scenarios, runs
// the frames and takes a player's typed commands, one a line from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Example
{
    /// <summary>
    /// Drives the two mods as the game would. Each typed command changes the game's state, most
    /// commands run one or more frames through Engine.Frame, and the result is printed to standard
    /// output.
    /// </summary>
    public class Host
    {
        private const double KerbinHour = 3600.0;
        /// <summary>
        /// A Kerbin day is 6 hours of 3600 seconds, so 21,600 seconds of universal time; wait
        /// counts in days and Status prints days.
        /// </summary>
        private const double KerbinDay = 6 * KerbinHour;
        /// <summary>
        /// Seconds per frame: fly 1 runs round(1 / 0.02) = 50 frames.
        /// </summary>
        private const float Step = 0.02f;

        /// <summary>
        /// LoadScene searches these assemblies for KSPAddon and KSPScenario classes; one type from
        /// each mod is named only to reach its assembly.
        /// </summary>
        private static readonly Assembly[] mods =
        {
            typeof(WeldeRa.ForeignKerbalSystem.ForeignKerbalSystem).Assembly,
            typeof(WELDERA.NovaBombModule).Assembly
        };

        /// <summary>
        /// The names the scene command accepts; any other name is reported as an unknown command.
        /// </summary>
        private static readonly Dictionary<string, GameScenes> scenes = new Dictionary<string, GameScenes>
        {
            { "mainmenu", GameScenes.MAINMENU },
            { "spacecenter", GameScenes.SPACECENTER },
            { "flight", GameScenes.FLIGHT },
            { "trackingstation", GameScenes.TRACKSTATION }
        };

        /// <summary>
        /// Maps each scene to the addon startup that spawns classes in it; LoadScene looks up every
        /// loaded scene here, so a scene left out of this table would throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<GameScenes, KSPAddon.Startup> startups = new Dictionary<GameScenes, KSPAddon.Startup>
        {
            { GameScenes.MAINMENU, KSPAddon.Startup.MainMenu },
            { GameScenes.SPACECENTER, KSPAddon.Startup.SpaceCentre },
            { GameScenes.FLIGHT, KSPAddon.Startup.Flight },
            { GameScenes.TRACKSTATION, KSPAddon.Startup.TrackingStation }
        };

        // The game's save: each scenario's node, kept while its scenes are left.
        private readonly Dictionary<Type, ConfigNode> save = new Dictionary<Type, ConfigNode>();

        /// <summary>
        /// A new career game in the main menu: funds 25,000, reputation 0, an empty roster, time 0.
        /// </summary>
        public Host(string gameData = null)
        {
            // Destroys whatever an earlier Host left behind and clears the static logs, so each
            // Host starts from an empty world.
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>()) Object.DestroyImmediate(go);
            ScreenMessages.Posted.Clear();
            PopupDialog.Spawned.Clear();
            FXMonger.Explosions.Clear();
            // HighLogic's Awake sets HighLogic.fetch, which LoadScene uses to spare this object
            // when it destroys the others.
            new GameObject("HighLogic").AddComponent<HighLogic>();
            HighLogic.CurrentGame = new Game();
            Funding.Instance = new Funding { Funds = 25000 };
            Reputation.Instance = new Reputation();
            Planetarium.fetch = new Planetarium();
            Planetarium.SetUniversalTime(0);
            // Textures are looked up under this folder; with no argument it is the GameData folder
            // next to the program.
            GameDatabase.Instance.GameDataPath = gameData ?? Path.Combine(AppContext.BaseDirectory, "GameData");
            // The altitude matters only in flight, so 0 is never used here.
            LoadScene(GameScenes.MAINMENU, 0);
        }

        /// <summary>
        /// Starts a fresh game and passes each line of standard input to Execute until the input
        /// ends.
        /// </summary>
        public static void Main()
        {
            Host host = new Host();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // When the input comes from a file or pipe, each line is echoed, so the output
                // reads as a transcript.
                if (Console.IsInputRedirected) Console.WriteLine("> " + line);
                host.Execute(line);
            }
        }

        /// <summary>
        /// The first word picks the command and the later words are its arguments.
        /// </summary>
        public void Execute(string line)
        {
            // A null separator splits on any whitespace, and empty entries are dropped, so extra
            // spaces add no empty words; blank lines and lines starting with # are skipped.
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return;
            // The words after the command, joined by single spaces; names and button captions can
            // therefore hold spaces.
            string rest = string.Join(" ", words.Skip(1));
            try
            {
                switch (words[0])
                {
                    case "scene":
                        // An unknown scene name is reported like an unknown command; scene with no
                        // name throws IndexOutOfRangeException, which is caught below.
                        if (!scenes.ContainsKey(words[1])) goto default;
                        // The altitude defaults to 1000; for example, scene flight 500 puts the
                        // active vessel at y 500.
                        LoadScene(scenes[words[1]], words.Length > 2 ? Number(words[2]) : 1000);
                        break;
                    case "recruit":
                        Console.WriteLine(rest + " joins the crew.");
                        // Adding a kerbal fires onKerbalAdded, so the mods see each recruit.
                        HighLogic.CurrentGame.CrewRoster.Add(new ProtoCrewMember(ProtoCrewMember.KerbalType.Crew, rest));
                        break;
                    case "funds":
                        // Sets the funds outright rather than adding to them.
                        Funding.Instance.Funds = Number(words[1]);
                        break;
                    case "wait":
                        // Days become whole hours: wait 1.5 gives 9 hours, each hour moving time
                        // 3600 seconds and running one frame; zero or negative waits do nothing.
                        for (int hour = (int)Math.Round(Number(words[1]) * 6); hour > 0; hour--)
                        {
                            Planetarium.SetUniversalTime(Planetarium.GetUniversalTime() + KerbinHour);
                            Engine.Frame(Step);
                        }
                        break;
                    case "toolbar":
                        Toolbar();
                        break;
                    case "click":
                        Click(rest);
                        break;
                    case "look":
                        Look();
                        break;
                    case "status":
                        Status();
                        break;
                    case "seed":
                        // Seeds UnityEngine.Random so that a run repeats.
                        Random.InitState(int.Parse(words[1], CultureInfo.InvariantCulture));
                        break;
                    case "bomb":
                        // bomb and cluster differ only in the module put on the new part of the
                        // active vessel.
                        AttachPayload(words[1], typeof(WELDERA.NovaBombModule));
                        break;
                    case "cluster":
                        AttachPayload(words[1], typeof(WELDERA.NovaClusterSystem));
                        break;
                    case "target":
                        // target NAME X Y Z [TOLERANCE] adds a separate vessel at that place; its
                        // crash tolerance is 10 unless a sixth word gives it.
                        Vessel target = NewVessel(words[1], Place(words, 2), words.Length > 5 ? (float)Number(words[5]) : 10f);
                        FlightGlobals.Vessels.Add(target);
                        break;
                    case "building":
                        // A building is a bare object of radius 5 with a DestructibleBuilding, and
                        // it belongs to no vessel.
                        NewObject(words[1], Place(words, 2), 5f).AddComponent<DestructibleBuilding>();
                        break;
                    case "press":
                        Press(words[1]);
                        break;
                    case "menu":
                        // menu PART NAME: the name may contain spaces; events are called with no
                        // arguments.
                        RunPartMethod(words[1], string.Join(" ", words.Skip(2)), typeof(KSPEvent), null);
                        break;
                    case "action":
                        // Actions are called with one KSPActionParam.
                        RunPartMethod(words[1], string.Join(" ", words.Skip(2)), typeof(KSPAction), new object[] { new KSPActionParam() });
                        break;
                    case "set":
                        // set PART FIELD VALUE; the value must be a single word.
                        SetField(words[1], words[2], words[3]);
                        break;
                    case "fly":
                        // fly 1 gives round(1 / 0.02) = 50 frames; unlike wait, this loop does not
                        // set universal time itself.
                        for (int step = (int)Math.Round(Number(words[1]) / Step); step > 0; step--) Engine.Frame(Step);
                        break;
                    default:
                        Console.WriteLine("Unknown command: " + line.Trim());
                        break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                Console.WriteLine("Cannot read the command: " + line.Trim());
            }
        }

        /// <summary>
        /// Invariant culture, so 1.5 parses the same on every machine; bad text throws
        /// FormatException, which Execute reports.
        /// </summary>
        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads x, y and z from the words at at, at+1 and at+2.
        /// </summary>
        private static Vector3 Place(string[] words, int at)
        {
            return new Vector3((float)Number(words[at]), (float)Number(words[at + 1]), (float)Number(words[at + 2]));
        }

        /// <summary>
        /// Saves and destroys the scene's objects, then creates the mods' classes whose attributes
        /// name the new scene and loads each scenario from the save; flight gets the ground, the
        /// active vessel at the altitude and a camera.
        /// </summary>
        private void LoadScene(GameScenes scene, double altitude)
        {
            // Saving comes first, while the old scene's scenario modules still exist; if a module
            // type appears twice, the last node is kept.
            foreach (ScenarioModule module in Object.FindObjectsOfType<ScenarioModule>())
            {
                ConfigNode node = new ConfigNode("SCENARIO");
                module.Save(node);
                save[module.GetType()] = node;
            }
            // Fired before anything is destroyed, so the mods can remove their toolbar buttons
            // while their objects still live.
            GameEvents.onGUIApplicationLauncherDestroyed.Fire();
            foreach (GameObject go in Object.FindObjectsOfType<GameObject>())
            {
                // Only the HighLogic object survives; vessels and mod objects are all destroyed at
                // once.
                if (go != HighLogic.fetch.gameObject) Object.DestroyImmediate(go);
            }
            // FlightGlobals is static, so its list and flags have to be reset by hand.
            FlightGlobals.Vessels.Clear();
            FlightGlobals.ActiveVessel = null;
            FlightGlobals.ready = false;

            // Set before the new classes are created, so their Awake already sees the new scene.
            HighLogic.LoadedScene = scene;
            // Each type of both mods is checked twice. An addon whose startup matches gets its own
            // object, and a scenario that lists this scene gets another object and then its saved
            // node; on a first visit nothing is loaded.
            foreach (Type type in mods.SelectMany(a => a.GetTypes()))
            {
                KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
                if (addon != null && addon.startup == startups[scene]) new GameObject(type.Name).AddComponent(type);

                KSPScenario scenario = type.GetCustomAttribute<KSPScenario>();
                if (scenario == null || !scenario.tgtScenes.Contains(scene)) continue;
                ScenarioModule module = (ScenarioModule)new GameObject(type.Name).AddComponent(type);
                ConfigNode saved;
                // Load runs after AddComponent, so the module's OnAwake still sees default fields.
                if (save.TryGetValue(type, out saved)) module.Load(saved);
            }

            if (scene == GameScenes.FLIGHT)
            {
                NewObject("Ground", Vector3.zero, 0f).GetComponent<Collider>().ground = true;
                // The active vessel stands over the origin at the given altitude with crash
                // tolerance 10, and the camera sits 30 units behind it at the same height.
                Vessel active = NewVessel("Vessel", new Vector3(0, (float)altitude, 0), 10f);
                FlightGlobals.Vessels.Add(active);
                FlightGlobals.ActiveVessel = active;
                new GameObject("Camera").AddComponent<Camera>().transform.position = new Vector3(0, (float)altitude, -30);
                // Set only after the active vessel and camera exist.
                FlightGlobals.ready = true;
            }
            // Fired after the new classes exist, so they can add their toolbar buttons; one frame
            // then runs before the scene is printed.
            GameEvents.onGUIApplicationLauncherReady.Fire();
            Engine.Frame(Step);
            Console.WriteLine("Scene: " + scene);
        }

        /// <summary>
        /// Each object the host makes gets a collider of the given radius at the given position.
        /// </summary>
        private static GameObject NewObject(string name, Vector3 position, float radius)
        {
            GameObject go = new GameObject(name);
            go.transform.position = position;
            go.AddComponent<Collider>().radius = radius;
            return go;
        }

        /// <summary>
        /// A part with a collider and a body that the game holds in place.
        /// </summary>
        private static Part NewPart(string name, Vector3 position, float crashTolerance)
        {
            // Parts get radius 1, and their kinematic body does not move until something such as
            // Part.decouple clears isKinematic.
            GameObject go = NewObject(name, position, 1f);
            Part part = go.AddComponent<Part>();
            part.crashTolerance = crashTolerance;
            part.rb = go.AddComponent<Rigidbody>();
            part.rb.isKinematic = true;
            return part;
        }

        private static Vessel NewVessel(string name, Vector3 position, float crashTolerance)
        {
            Vessel vessel = new GameObject(name).AddComponent<Vessel>();
            vessel.rootPart = NewPart(name, position, crashTolerance);
            vessel.rootPart.vessel = vessel;
            vessel.parts.Add(vessel.rootPart);
            // Altitude and height over the terrain both equal y, since the ground is at the
            // origin.
            vessel.altitude = position.y;
            vessel.heightFromTerrain = position.y;
            return vessel;
        }

        /// <summary>
        /// A part with the module, and a model with sound and particles, under the active vessel's root.
        /// </summary>
        private static void AttachPayload(string name, Type moduleType)
        {
            Vessel vessel = FlightGlobals.ActiveVessel;
            if (vessel == null)
            {
                Console.WriteLine("No vessel is in flight.");
                return;
            }
            Part root = vessel.rootPart;
            // Each new part goes 2 units below the root and 3 × the part count to the side: with
            // only the root, the first payload sits at x+3 and the next at x+6, so payloads do not
            // overlap.
            Part part = NewPart(name, root.transform.position + new Vector3(3 * vessel.parts.Count, -2, 0), 10f);
            GameObject model = new GameObject("model");
            model.transform.parent = part.transform;
            model.AddComponent<AudioSource>();
            model.AddComponent<ParticleSystem>();
            // Linked both ways into the part tree and the vessel, so decouple can later carry it
            // and its children off.
            part.parent = root;
            root.children.Add(part);
            part.vessel = vessel;
            vessel.parts.Add(part);
            ((PartModule)part.gameObject.AddComponent(moduleType)).OnStart(StartState.Flying);
        }

        /// <summary>
        /// Only Alt+1 and Alt+2 are known; Left Alt and the digit are pressed, then one frame runs.
        /// </summary>
        private static void Press(string keys)
        {
            KeyCode number;
            if (keys == "alt+1") number = KeyCode.Alpha1;
            else if (keys == "alt+2") number = KeyCode.Alpha2;
            else
            {
                Console.WriteLine("Unknown keys: " + keys);
                return;
            }
            Input.Press(KeyCode.LeftAlt, number);
            Engine.Frame(Step);
        }

        private static Part FindPart(string name)
        {
            // When names repeat, the part FindObjectsOfType returns first is used.
            Part part = Object.FindObjectsOfType<Part>().FirstOrDefault(p => p.name == name);
            if (part == null) Console.WriteLine("No part named " + name + ".");
            return part;
        }

        /// <summary>
        /// Runs the part's event or action whose guiName is the given one, then a frame.
        /// </summary>
        private static void RunPartMethod(string partName, string guiName, Type attribute, object[] args)
        {
            Part part = FindPart(partName);
            if (part == null) return;
            // Searches every PartModule on the part and its children, and every public method, for
            // an attribute of the given type whose guiName matches ignoring case. guiName is read
            // by reflection because KSPEvent and KSPAction share no base class, and the first
            // match wins.
            var found = (from module in part.GetComponentsInChildren<PartModule>()
                         from method in module.GetType().GetMethods()
                         let marks = method.GetCustomAttributes(attribute, true)
                         where marks.Any(m => string.Equals((string)attribute.GetField("guiName").GetValue(m), guiName, StringComparison.OrdinalIgnoreCase))
                         select new { module, method }).FirstOrDefault();
            if (found == null)
            {
                Console.WriteLine(partName + " has no " + guiName + ".");
                return;
            }
            found.method.Invoke(found.module, args);
            Engine.Frame(Step);
        }

        /// <summary>
        /// As the part's window does: an option must be one of its choices, and a slider keeps
        /// within its range and moves in its steps.
        /// </summary>
        private static void SetField(string partName, string fieldName, string text)
        {
            Part part = FindPart(partName);
            if (part == null) return;
            foreach (PartModule module in part.GetComponentsInChildren<PartModule>())
            {
                // Only public fields marked KSPField count; the first module that has one is set,
                // and the search stops there.
                FieldInfo field = module.GetType().GetField(fieldName);
                if (field == null || field.GetCustomAttribute<KSPField>() == null) continue;
                UI_ChooseOption choice = field.GetCustomAttribute<UI_ChooseOption>();
                // A choice field takes only text that matches an option exactly, including case.
                if (choice != null && !choice.options.Contains(text))
                {
                    Console.WriteLine(fieldName + " is one of: " + string.Join(", ", choice.options));
                    return;
                }
                // The text is converted to the field's type; text that cannot be read throws
                // FormatException, which Execute reports.
                object value = Convert.ChangeType(text, field.FieldType, CultureInfo.InvariantCulture);
                UI_FloatRange range = field.GetCustomAttribute<UI_FloatRange>();
                if (range != null)
                {
                    // Clamps the value, then snaps it to the nearest step above the minimum: with
                    // range 0 to 10 and step 2.5, 7 gives round(2.8) = 3 steps, so 7.5, and 12 is
                    // clamped to 10.
                    float steps = (float)Math.Round((Mathf.Clamp((float)value, range.minValue, range.maxValue) - range.minValue) / range.stepIncrement);
                    value = range.minValue + steps * range.stepIncrement;
                }
                field.SetValue(module, value);
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} {1} = {2}", partName, fieldName, value));
                return;
            }
            Console.WriteLine(partName + " has no field " + fieldName + ".");
        }

        private static void Toolbar()
        {
            // A button qualifies only while the space center is loaded; in any other scene no
            // button passes the test. The first one that qualifies is toggled, then one frame
            // runs.
            ApplicationLauncherButton button = ApplicationLauncher.Instance.Buttons.FirstOrDefault(
                b => HighLogic.LoadedScene == GameScenes.SPACECENTER && (b.scenes & ApplicationLauncher.AppScenes.SPACECENTER) != 0);
            if (button == null)
            {
                Console.WriteLine("No toolbar button in this scene.");
                return;
            }
            button.Click();
            Engine.Frame(Step);
        }

        /// <summary>
        /// Clicks in one frame and draws the next.
        /// </summary>
        private static void Click(string text)
        {
            // Takes the first button, across all open windows, whose caption starts with the text
            // ignoring case; empty text matches nothing.
            string caption = GUI.Windows.SelectMany(w => w.buttons).FirstOrDefault(c => text.Length > 0 && c.StartsWith(text, StringComparison.OrdinalIgnoreCase));
            if (caption == null)
            {
                Console.WriteLine("No open window shows a button " + text + ".");
                return;
            }
            GUI.Click(caption);
            Engine.Frame(Step);
            Engine.Frame(Step);
        }

        private static void Look()
        {
            if (GUI.Windows.Count == 0) Console.WriteLine("No window is open.");
            foreach (GUIWindow window in GUI.Windows)
            {
                Console.WriteLine("== " + window.title + " ==");
                // Continuation lines of multi-line text are indented as well.
                foreach (string text in window.lines) Console.WriteLine("  " + text.Replace("\n", "\n  "));
            }
        }

        private static void Status()
        {
            // Without a foreign-kerbal system in the scene, no kerbal is marked foreign.
            WeldeRa.ForeignKerbalSystem.ForeignKerbalSystem system = Object.FindObjectsOfType<WeldeRa.ForeignKerbalSystem.ForeignKerbalSystem>().FirstOrDefault();
            // Funds use thousands separators, and the day is universal time over 21,600: 32,400
            // seconds prints Day: 1.50. A missing Funding or Reputation prints blank.
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "Funds: {0:N0}  Reputation: {1}  Day: {2:F2}  Scene: {3}",
                Funding.Instance?.Funds, Reputation.Instance?.reputation, Planetarium.GetUniversalTime() / KerbinDay, HighLogic.LoadedScene));
            // Kerbals other than crew show their type in brackets.
            IEnumerable<string> roster = HighLogic.CurrentGame.CrewRoster.Kerbals.Select(k => k.name
                + (k.type != ProtoCrewMember.KerbalType.Crew ? " (" + k.type + ")" : "")
                + (system != null && system.IsForeignKerbal(k) ? " (foreign)" : ""));
            Console.WriteLine("Roster: " + string.Join(", ", roster));
            foreach (Vessel vessel in FlightGlobals.Vessels.Where(v => v != null))
            {
                Console.WriteLine("Vessel " + vessel.name + ": " + string.Join(", ", vessel.parts.Select(p => p.name + " " + p.transform.position)));
            }
            foreach (DestructibleBuilding building in Object.FindObjectsOfType<DestructibleBuilding>())
            {
                Console.WriteLine("Building " + building.name + " " + building.transform.position + (building.IsDestroyed ? " demolished" : " standing"));
            }
        }
    }
}
