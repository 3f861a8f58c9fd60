// Stand-in for BepInEx, which no registry serves: the attribute that names a plug-in, and the plug-in's base class.
using System;
using UnityEngine;

namespace BepInEx;

[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    public string Name { get; }
    public string Version { get; }

    public BepInPlugin(string GUID, string Name, string Version)
    {
        this.Name = Name;
        this.Version = Version;
    }
}

public class BaseUnityPlugin : MonoBehaviour
{
}
