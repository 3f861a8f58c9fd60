// The game's part: loads the plug-in and the world, places an elevator on the player's spot, then for each argument
// presses the button of that name (Up, Down, Stop) or runs that many fixed steps.
using System;
using UnityEngine;

public static class Game
{
    public static readonly Vector3 Spot = new Vector3(10f, 30f, 5f);

    // The plug-in awake as BepInEx wakes it, the content loaded, the player on the spot and an elevator placed there.
    public static GameObject World()
    {
        // Woken before Load, so the plug-in is awake by the time ObjectDB and ZNetScene wake.
        new GameObject("BepInEx_Manager").AddComponent<ElevatorKG.ElevatorKG>();
        // Gives the use key that the buttons show in their hover text.
        Localization.instance.m_translations["KEY_Use"] = "E";
        var table = new GameObject("piece_artisan_table").AddComponent<Piece>();
        table.m_craftingStation = new GameObject("piece_artisanstation").AddComponent<CraftingStation>();
        new GameObject("_HammerPieceTable").AddComponent<PieceTable>().m_pieces.Add(table.gameObject);
        Load();
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.transform.position = Spot;
        return Place(Spot);
    }

    // The main scene's load, as on entering a world: ObjectDB and ZNetScene filled, then woken in that order.
    public static void Load()
    {
        var main = new GameObject("_GameMain");
        // Held inactive so neither component wakes half filled; on SetActive they wake in the
        // order added, ObjectDB first.
        main.SetActive(false);
        var db = main.AddComponent<ObjectDB>();
        foreach (var item in new[] { "Chain", "Iron", "IronNails", "Wood" }) db.m_items.Add(new GameObject(item).AddComponent<ItemDrop>().gameObject);
        var scene = main.AddComponent<ZNetScene>();
        scene.m_prefabs.Add(new GameObject("vfx_HitSparks"));
        scene.m_prefabs.Add(new GameObject("vfx_Smoked"));
        main.SetActive(true);
    }

    public static GameObject Place(Vector3 spot)
    {
        // Throws if no prefab named ElevatorKG was registered, since GetPrefab then gives null.
        return UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("ElevatorKG"), spot, Quaternion.identity);
    }

    public static void Main(string[] args)
    {
        var elevator = World();
        var script = elevator.GetComponent<ElevatorKG.ElevatorKG.ElevatorScript>();
        foreach (var arg in args)
        {
            // A number runs that many fixed steps of 0.02 s; zero or a negative number runs none.
            if (int.TryParse(arg, out var steps))
            {
                for (var i = 0; i < steps; i++) MonoBehaviour.FixedStep();
                Console.Write($"{steps} steps: ");
            }
            else
            {
                // Any other argument must name a button, or Find gives null and this throws.
                var button = elevator.transform.Find("KGTEST/platform/Buttonplat/" + arg).GetComponent<ElevatorKG.ElevatorKG.Button>();
                Console.Write(button.GetHoverText() + ": ");
                button.Interact(Player.m_localPlayer, false);
            }
            Console.WriteLine($"State {script.znet.GetZDO().GetString("State", "off")}, height {script.CurrentHeight:F2}, platform y {script.Platform.position.y:F2}, "
                + $"cable y {script.Line1.GetPosition(0).y:F2}, sound {elevator.GetComponentInChildren<ZSFX>().IsPlaying()}, player y {Player.m_localPlayer.transform.position.y:F2}");
        }
    }
}
