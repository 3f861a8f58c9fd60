// Stand-in for BepInEx, which no registry serves: the attribute that names a plug-in, and the plug-in's base class.
using System;
using UnityEngine;

namespace BepInEx;

/// <summary>
/// This stub drops the GUID, name and version; BepInEx keeps them as properties.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class BepInPlugin : Attribute
{
    // The loader reads the plug-in's GUID, name and version from the attribute's data.
    public BepInPlugin(string GUID, string Name, string Version)
    {
    }
}

public class BaseUnityPlugin : MonoBehaviour
{
}
