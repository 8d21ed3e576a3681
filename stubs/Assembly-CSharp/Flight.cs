// Stand-in of the game's own assembly, made for running the mods here: vessels and their parts,
// buildings, explosion effects, and the double-precision vector that the effects take.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public struct Vector3d
{
    public double x, y, z;

    public Vector3d(double x, double y, double z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static implicit operator Vector3d(Vector3 v) => new Vector3d(v.x, v.y, v.z);

    public override string ToString()
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:F1}, {1:F1}, {2:F1})", x, y, z);
    }
}

public static class FlightGlobals
{
    public static readonly List<Vessel> Vessels = new List<Vessel>();
    public static Vessel ActiveVessel;
    public static bool ready;
}

/// <summary>
/// Altitude and height over the terrain are set by the host, as the game computes them.
/// </summary>
public class Vessel : MonoBehaviour
{
    public List<Part> parts = new List<Part>();
    public Part rootPart;
    public bool loaded = true;
    public double altitude;
    public float heightFromTerrain;
}

public class Part : MonoBehaviour
{
    public Vessel vessel;
    public Part parent;
    public List<Part> children = new List<Part>();
    public Rigidbody rb;
    public float crashTolerance = 10f;
    private bool exploded;

    /// <summary>
    /// The part and its children leave their vessel and fly on as a new loaded vessel, no longer
    /// held in place.
    /// </summary>
    public void decouple(float breakForce)
    {
        if (parent == null) return;
        parent.children.Remove(this);
        parent = null;

        Vessel oldVessel = vessel;
        Vessel newVessel = new GameObject(name + " vessel").AddComponent<Vessel>();
        newVessel.rootPart = this;
        foreach (Part p in Tree())
        {
            oldVessel.parts.Remove(p);
            newVessel.parts.Add(p);
            p.vessel = newVessel;
            if (p.rb != null) p.rb.isKinematic = false;
        }
        FlightGlobals.Vessels.Add(newVessel);
    }

    private IEnumerable<Part> Tree()
    {
        return new[] { this }.Concat(children.SelectMany(c => c.Tree()));
    }

    /// <summary>
    /// Once only: onPartWillDie fires, the part leaves its vessel at once, and a vessel whose last
    /// part goes goes with it; the objects are destroyed at the end of the frame.
    /// </summary>
    public void explode()
    {
        if (exploded) return;
        exploded = true;
        Console.WriteLine("[explode] " + name + " at " + transform.position);
        GameEvents.onPartWillDie.Fire(this);
        Destroy(gameObject);
        vessel.parts.Remove(this);
        if (vessel.parts.Count > 0) return;
        FlightGlobals.Vessels.Remove(vessel);
        Destroy(vessel.gameObject);
    }
}

public class DestructibleBuilding : MonoBehaviour
{
    public bool IsDestroyed { get; private set; }

    public void Demolish()
    {
        if (IsDestroyed) return;
        IsDestroyed = true;
        Console.WriteLine("[demolished] " + name + " at " + transform.position);
    }
}

public static class FXMonger
{
    /// <summary>
    /// Every explosion effect shown, in order.
    /// </summary>
    public static readonly List<Vector3d> Explosions = new List<Vector3d>();

    public static void Explode(Part part, Vector3d position, double power)
    {
        Explosions.Add(position);
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[fx] explosion at {0}, power {1:F1}", position, power));
    }
}
