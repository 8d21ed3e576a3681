// Stand-in of the game's own assembly, made for running the mods here: the base classes of
// scenario and part modules, and the ConfigNode that the game saves them into.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

public class ConfigNode
{
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "")
    {
        this.name = name;
    }

    public ConfigNode AddNode(string name)
    {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    public void AddValue(string name, string value)
    {
        values.Add(new KeyValuePair<string, string>(name, value));
    }

    public bool HasNode(string name) => nodes.Any(n => n.name == name);
    public ConfigNode GetNode(string name) => nodes.FirstOrDefault(n => n.name == name);
    public bool HasValue(string name) => values.Any(v => v.Key == name);
    public string GetValue(string name) => values.FirstOrDefault(v => v.Key == name).Value;
    public string[] GetValues(string name) => values.Where(v => v.Key == name).Select(v => v.Value).ToArray();
}

public class ScenarioModule : MonoBehaviour
{
    private void Awake()
    {
        OnAwake();
    }

    public virtual void OnAwake()
    {
    }

    public virtual void OnSave(ConfigNode node)
    {
    }

    public virtual void OnLoad(ConfigNode node)
    {
    }

    private IEnumerable<FieldInfo> PersistentFields()
    {
        return GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(f => f.GetCustomAttributes(typeof(KSPField), true).Cast<KSPField>().Any(a => a.isPersistant));
    }

    /// <summary>
    /// Writes the persistent KSPFields, then lets the module add its own with OnSave.
    /// </summary>
    public void Save(ConfigNode node)
    {
        foreach (FieldInfo f in PersistentFields())
        {
            node.AddValue(f.Name, Convert.ToString(f.GetValue(this), CultureInfo.InvariantCulture));
        }
        OnSave(node);
    }

    /// <summary>
    /// Reads back the persistent KSPFields that the node holds, then calls OnLoad.
    /// </summary>
    public void Load(ConfigNode node)
    {
        foreach (FieldInfo f in PersistentFields().Where(f => node.HasValue(f.Name)))
        {
            f.SetValue(this, Convert.ChangeType(node.GetValue(f.Name), f.FieldType, CultureInfo.InvariantCulture));
        }
        OnLoad(node);
    }
}

/// <summary>
/// Sits on its part's own object.
/// </summary>
public class PartModule : MonoBehaviour
{
    public Part part;

    private void Awake()
    {
        part = GetComponent<Part>();
    }

    public virtual void OnStart(StartState state)
    {
    }
}
