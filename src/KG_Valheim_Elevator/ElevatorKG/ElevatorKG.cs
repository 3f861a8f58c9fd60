/*
 * Adds a networked elevator building piece to Valheim. Plugin startup loads the prefab from an
 * embedded asset bundle, attaches the lift script and button behaviours to named child transforms,
 * then applies Harmony patches. When ZNetScene wakes, the patch registers the prefab for network
 * spawning and adds it to the hammer's piece table with a crafting station and a recipe. At
 * runtime each elevator reads a State string and a height from its shared ZDO: buttons write those
 * values through SetValue, and each client's FixedUpdate moves its own platform, cables and wheels
 * until a limit or a stop. When the lift is stopped, a ShareHeight RPC puts every client at the
 * height of the client that stopped it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System.Reflection;
using System.Linq;


namespace ElevatorKG;

[BepInPlugin("Kgelv", "elevatorkg", "0.1.0")]
public class ElevatorKG : BaseUnityPlugin
{
    /// <summary>
    /// Crafting stations keyed by object name. InitCraftingStations fills this once from the
    /// hammer's pieces and it is kept afterwards; null means it has not been built yet.
    /// </summary>
    private static Dictionary<String, CraftingStation> stations = null;
    /// <summary>
    /// Set by the ZNetScene patch to the first piece table whose name contains _HammerPieceTable.
    /// InitCraftingStations reads it, so it must be found first.
    /// </summary>
    private static PieceTable hammer = null;
    static Harmony harmony = new Harmony("Kgelv");
    /// <summary>
    /// The elevator prefab loaded in Awake. The ZNetScene patch needs it set before any ZNetScene
    /// wakes.
    /// </summary>
    public static GameObject Elevator = null;

    public static AssetBundle GetAssetBundle(string filename) {
        var execAssembly = Assembly.GetExecutingAssembly();
        // Single throws if no embedded resource name ends with the filename, or if more than one
        // does, so the suffix must match exactly one bundle.
        var resourceName = execAssembly.GetManifestResourceNames().Single(str => str.EndsWith(filename));
        // The stream is disposed when the method returns, after LoadFromStream has produced the
        // bundle.
        using var stream = execAssembly.GetManifestResourceStream(resourceName);
        return AssetBundle.LoadFromStream(stream);
    }

    private static void InitCraftingStations() {
        if (stations == null) {
            stations = new Dictionary<String, CraftingStation>();
            foreach (GameObject prefab in hammer.m_pieces)
            {
                Piece component = prefab.GetComponent<Piece>();
                // Several pieces can share a station, so only the first piece for each station
                // name adds an entry. Pieces without a station are skipped.
                if (component.m_craftingStation != null && !stations.ContainsKey(component.m_craftingStation.name))
                {
                    stations.Add(component.m_craftingStation.name, component.m_craftingStation);
                    print(component.m_craftingStation.name);
                }
            }
        }
    }

    private static void AddPrefab() {

        if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0)
        { return; }

    }

    private static void InitElevatorPrefab() {
        // ElevatorScript and the lookups below find parts by their KGTEST child paths, so the
        // prefab hierarchy must keep those names.
        Elevator.gameObject.AddComponent<ElevatorScript>();

        var plat =   Elevator.gameObject.transform.Find("KGTEST/platform");

        var Stop = Elevator.gameObject.transform.Find("KGTEST/platform/Buttonplat/ButtonStop");
        var Up =  Elevator.gameObject.transform.Find("KGTEST/platform/Buttonplat/ButtonUp");
        var Down =  Elevator.gameObject.transform.Find("KGTEST/platform/Buttonplat/ButtonDown");
        var spawn =  Elevator.gameObject.transform.Find("KGTEST/SPAWN");

        // Each button object gets the Interactable behaviour. The renames below set the names that
        // Button.Interact matches by substring and that its hover text shows.
        Stop.gameObject.AddComponent<Button>();
        Up.gameObject.AddComponent<Button>();
        Down.gameObject.AddComponent<Button>();
        spawn.gameObject.AddComponent<Button>();


        Stop.gameObject.name = "Stop";
        Up.gameObject.name = "Up";
        Down.gameObject.name = "Down";
        spawn.gameObject.name = "Down";
    }
    
    
    
    /// <summary>
    /// Per-instance lift logic. The shared ZDO holds State (up, down or off) and ElevatorFloat, the
    /// platform's offset above its built height. Each client keeps CurrentHeight locally and steps
    /// it on every fixed update while the state is not off.
    /// </summary>
    public class ElevatorScript : MonoBehaviour
    {
        public ZNetView znet;
        public Transform Platform;

        public float CurrentHeight;
        public float OriginalHeight;
        public float OriginalLineHeight;
        
        public LineRenderer Line1;
        public LineRenderer Line2;
        /// <summary>
        /// The code treats index 0 as the top wheel and index 1 as the bottom wheel on each side.
        /// Both are filled in Awake from the SPINS children.
        /// </summary>
        private Transform[] LeftSide = new Transform[2];
        private Transform[] RightSide = new Transform[2];
        /// <summary>
        /// Rotation axis for all four wheels: the first wheel's forward direction, captured once in
        /// Awake before any rotation.
        /// </summary>
        private Vector3 axis;

        /// <summary>
        /// Counts fixed steps toward the next burst of spark and smoke effects. It only grows while
        /// this client owns the object.
        /// </summary>
        private int effectCount;
        private ZSFX sound;

        public void StartSound(bool start) {
            if (start) {
                sound.Play();
            }
            else {
                sound.Stop();
            }
        }
        
        /// <summary>
        /// Claiming ownership first lets this client write the ZDO. The current local height is
        /// stored with the new state, so reloads start from it. Stopping also broadcasts the height
        /// so every client lands on the same position, because each one moves the platform on its
        /// own.
        /// </summary>
        public void SetValue(string name) {
            znet.ClaimOwnership();
            znet.GetZDO().Set("State", name);
            znet.GetZDO().Set("ElevatorFloat", CurrentHeight);
            if (name == "off") {
                znet.InvokeRPC(ZNetView.Everybody, "ShareHeight", new object[]
                {
                    CurrentHeight
                });
            }

        }
        
        void FixedUpdate() {
            // No ZDO means Awake returned before setting up the fields, so nothing below may run.
            if (znet.GetZDO() == null) return;
            
            
            var State = znet.m_zdo.GetString("State", "off");
            if (State == "off") {
                if(sound.IsPlaying()) StartSound(false);
                return;
            }



            if (State == "up") {
                // Climbing is faster than descending. Going from 0 to the 9.3 limit takes about
                // 465 steps up, while coming back down from 9.3 takes 620 steps.
                CurrentHeight += 0.02f;
            }
            else {
                CurrentHeight -= 0.015f;
            }
            var collider = Platform.Find("collider");
            var col = collider.GetComponent<BoxCollider>();
            Bounds bounds = col.bounds;


            // Expand adds 0.6 to the box's height, 0.3 above and 0.3 below, so a player standing
            // on top of the collider still counts as inside.
            bounds.Expand(Vector3.up * 0.6f);
            // While rising, the local player on the platform gets an extra 0.01 lift each step,
            // half the platform's 0.02, before the platform moves.
            if (Player.m_localPlayer != null && bounds.Contains(Player.m_localPlayer.transform.position)  && State == "up") {
                Player.m_localPlayer.transform.position = Player.m_localPlayer.transform.position + Vector3.up * 0.01f;
            }
            Platform.position = new Vector3(Platform.position.x, OriginalHeight + CurrentHeight,
                Platform.position.z);

            var o1 = Line1.GetPosition(0);
            var o2 = Line2.GetPosition(0);
            
            // Only the first point of each cable moves, by 1.44 times the platform offset. At
            // height 5 it sits 7.2 above its original y, and at the 9.3 top it sits 13.392 above.
            Line1.SetPosition(0, new Vector3(o1.x, OriginalLineHeight + CurrentHeight* 1.44f , o1.z));
            Line2.SetPosition(0, new Vector3(o2.x, OriginalLineHeight + CurrentHeight* 1.44f , o2.z));


            

            // At either limit the height is clamped and everything is redrawn at the clamped
            // value. Only the owner writes off into the ZDO; other clients keep clamping here
            // until that state reaches them.
            if (CurrentHeight >= 9.3) {
                
                StartSound(false);
                CurrentHeight = 9.3f;
                Platform.position = new Vector3(Platform.position.x, OriginalHeight + CurrentHeight,
                    Platform.position.z);
                Line1.SetPosition(0, new Vector3(o1.x, OriginalLineHeight + CurrentHeight* 1.44f , o1.z));
                Line2.SetPosition(0, new Vector3(o2.x, OriginalLineHeight + CurrentHeight* 1.44f , o2.z));
                if (znet.IsOwner())
                {
                    znet.GetZDO().Set("State", "off");
                    znet.GetZDO().Set("ElevatorFloat", CurrentHeight);
                }


            }
            
            else if (CurrentHeight <= 0) {
                StartSound(false);
                CurrentHeight = 0f;
                Platform.position = new Vector3(Platform.position.x, OriginalHeight + CurrentHeight,
                    Platform.position.z);
                Line1.SetPosition(0, new Vector3(o1.x, OriginalLineHeight + CurrentHeight* 1.44f , o1.z));
                Line2.SetPosition(0, new Vector3(o2.x, OriginalLineHeight + CurrentHeight* 1.44f , o2.z));
                if (znet.IsOwner())
                {
                    znet.GetZDO().Set("State", "off");
                    znet.GetZDO().Set("ElevatorFloat", CurrentHeight);
                }
            }
            else {
                // The sound starts only when it is not already playing, so it begins once per
                // movement rather than on every step.
                if(!sound.IsPlaying()) StartSound(true);
                
                // The centers are read before any wheel turns, so each wheel spins in place about
                // its current center.
                var LeftTop = LeftSide[0].GetComponent<Renderer>().bounds.center;
                var LeftBottom = LeftSide[1].GetComponent<Renderer>().bounds.center;
                var RightTop = RightSide[0].GetComponent<Renderer>().bounds.center;
                var RightBottom = RightSide[1].GetComponent<Renderer>().bounds.center;

                var wheelCenters = new[] {LeftTop, LeftBottom, RightTop, RightBottom};
                if (State == "up") {
                    // Left and right wheels turn 1 degree per step in opposite directions, and
                    // both directions reverse when descending.
                    LeftSide[0].RotateAround(wheelCenters[0], axis, 1f);
                    LeftSide[1].RotateAround(wheelCenters[1], axis, 1f);
                    RightSide[0].RotateAround(wheelCenters[2], axis, -1f);
                    RightSide[1].RotateAround(wheelCenters[3], axis, -1f);

                }
                else {
                    
                    LeftSide[0].RotateAround(wheelCenters[0], axis, -1f);
                    LeftSide[1].RotateAround(wheelCenters[1], axis, -1f);
                    RightSide[0].RotateAround(wheelCenters[2], axis, 1f);
                    RightSide[1].RotateAround(wheelCenters[3], axis, 1f);
                }
                
                
                


                if (znet.IsOwner()) {
                    effectCount += 1;
                }

                // At 30 counted steps, one spark and one smoke spawn at each of the four wheel
                // centers. Only the smoke gets a TimedDestruction, set to 2 seconds.
                if (effectCount >= 30) {
                    GameObject sparksPrefab = ZNetScene.instance.GetPrefab("vfx_HitSparks");
                    GameObject smokePrefab =ZNetScene.instance.GetPrefab("vfx_Smoked");
                    for (int i = 0; i < 4; i++) {
                        Instantiate(sparksPrefab, wheelCenters[i], Quaternion.identity);
                        GameObject smoke = Instantiate(smokePrefab, wheelCenters[i], Quaternion.identity);
                        smoke.AddComponent<TimedDestruction>().Trigger(2f);
                    }

                    effectCount = 0;

                }


            }


        }
        
        
        /// <summary>
        /// Applies the stopping client's height the way Awake applies the saved one. It also gives
        /// the local player the same nudge as FixedUpdate, but without the check that the state is
        /// up.
        /// </summary>
        void RPC_ShareHeight(long uid, float height) {

            CurrentHeight = height;
            Platform.position = new Vector3(Platform.position.x, OriginalHeight + CurrentHeight,
                Platform.position.z);
            var o1 = Line1.GetPosition(0);
            var o2 = Line2.GetPosition(0);
            
            Line1.SetPosition(0, new Vector3(o1.x, OriginalLineHeight + CurrentHeight* 1.44f , o1.z));
            Line2.SetPosition(0, new Vector3(o2.x, OriginalLineHeight + CurrentHeight* 1.44f , o2.z));
            var collider = Platform.Find("collider");
            var col = collider.GetComponent<BoxCollider>();
            Bounds bounds = col.bounds;

            bounds.Expand(Vector3.up * 0.6f);
            if (Player.m_localPlayer != null && bounds.Contains(Player.m_localPlayer.transform.position)) {
                Player.m_localPlayer.transform.position = Player.m_localPlayer.transform.position + Vector3.up * 0.01f;
            }


        }

        void Awake()
        {
            znet = gameObject.GetComponent<ZNetView>();
            // Instances without a ZDO skip setup entirely; FixedUpdate relies on the same check.
            if(znet.GetZDO() == null) return;

            Platform =  gameObject.transform.Find("KGTEST/platform");
            sound = gameObject.GetComponentInChildren<ZSFX>();
            sound.m_playOnAwake = false;
            // OriginalHeight and OriginalLineHeight are read before the saved offset is applied.
            // They therefore record the built positions that every later height is added to.
            OriginalHeight = Platform.position.y;
            Line1 = gameObject.transform.Find("KGTEST/Line").GetComponent<LineRenderer>();
            Line2 = gameObject.transform.Find("KGTEST/Line2").GetComponent<LineRenderer>();
            // Both cables are widened by 0.1 at each end, once per instance.
            Line1.startWidth += 0.1f;
            Line1.endWidth += 0.1f;
            
            Line2.startWidth += 0.1f;
            Line2.endWidth += 0.1f;
            
            
            OriginalLineHeight = Line1.GetPosition(0).y;
            LeftSide[0] = gameObject.transform.Find("KGTEST/SPINS/first");
            LeftSide[1] =  gameObject.transform.Find("KGTEST/SPINS/first2");
            RightSide[0] =  gameObject.transform.Find("KGTEST/SPINS/second");
            RightSide[1] =  gameObject.transform.Find("KGTEST/SPINS/second2");


            axis = LeftSide[0].forward;
            effectCount = 0;

            
            
            
            // Restores the saved offset, which defaults to 0 for a new elevator, then places the
            // platform and cables to match.
            CurrentHeight = znet.GetZDO().GetFloat("ElevatorFloat", 0f);
            
            Platform.position = new Vector3(Platform.position.x, OriginalHeight + CurrentHeight,
                Platform.position.z);
            
            var o1 = Line1.GetPosition(0);
            var o2 = Line2.GetPosition(0);
            
            Line1.SetPosition(0, new Vector3(o1.x, OriginalLineHeight + CurrentHeight* 1.44f , o1.z));
            Line2.SetPosition(0, new Vector3(o2.x, OriginalLineHeight + CurrentHeight* 1.44f , o2.z));
            
            // Registered only after every field the handler uses has been assigned.
            znet.Register("ShareHeight", new Action<long, float>(this.RPC_ShareHeight));
            
        }
        
    }
    
    
    /// <summary>
    /// Interactable part attached to each button object. Its behaviour depends only on the object's
    /// name.
    /// </summary>
    public class Button : MonoBehaviour, Interactable,Hoverable
    {
        
        public bool Interact(Humanoid user, bool hold)
        {
            string name = gameObject.name;
            // The nearest ElevatorScript above the button receives the command. A name containing
            // several keywords would send several commands, in the order up, down, off.
            ElevatorScript elev = gameObject.GetComponentInParent<ElevatorScript>();
            if (name.Contains("Up")) {
                elev.SetValue("up");

            }

            if (name.Contains("Down")){
                elev.SetValue("down");
            }

            if (name.Contains("Stop")) {
                elev.SetValue("off");
            }
            
            return true;

        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            // Shows the localized use key followed by the button's object name, such as Up.
            return Localization.instance.Localize("[<color=yellow><b>$KEY_Use</b></color>]") + " " + gameObject.name;
        }

        public string GetHoverName()
        {
            return "";
        }
    }
    
    
     [HarmonyPatch(typeof(ZNetScene), "Awake")]
     public static class ZNetScene_Awake_Patch {
         static void Postfix(ZNetScene __instance) {
             
             if (__instance != null) {
                
                 // Add Prefabs to ZNetScene
                 __instance.m_prefabs.Add(Elevator);
                 // The hash entry lets ZNetScene look the prefab up by the stable hash of its
                 // name, the way it resolves networked objects.
                 __instance.m_namedPrefabs.Add(Elevator.name.GetStableHashCode(), Elevator);
                 
                 // Add pieces

                 foreach (PieceTable pieceTable in Resources.FindObjectsOfTypeAll(typeof(PieceTable))) {
                    String name = pieceTable.gameObject.name;

                    // The first table whose name matches is used. If none matches, hammer keeps
                    // its previous value, which is null on the first wake.
                    if (name.Contains("_HammerPieceTable")) {
                        hammer = pieceTable;
                        break;
                    }
                     
                 }
                 
                 // If an earlier wake already added the piece, the method stops here, leaving the
                 // table and recipe from that first run.
                 if (hammer.m_pieces.Contains(Elevator))
                 {
                     return;
                 }
                 hammer.m_pieces.Add(Elevator);
                 
                 InitCraftingStations();
                 Piece piece = Elevator.GetComponent<Piece>();
                 // Requires some hammer piece to use piece_artisanstation; otherwise the
                 // dictionary lookup throws.
                 piece.m_craftingStation = stations["piece_artisanstation"];
                 piece.m_resources = new Piece.Requirement[4];
                 // The cost is 2 Chain, 10 Iron, 20 IronNails and 20 Wood, all resolved from
                 // ObjectDB, which must already hold those items at this point.
                 piece.m_resources[0] = new() {m_amount = 2,m_resItem =  ObjectDB.instance.GetItemPrefab("Chain").GetComponent<ItemDrop>()};
                 piece.m_resources[1] = new() {m_amount = 10,m_resItem = ObjectDB.instance.GetItemPrefab("Iron").GetComponent<ItemDrop>()};
                 piece.m_resources[2] = new() {m_amount = 20,m_resItem = ObjectDB.instance.GetItemPrefab("IronNails").GetComponent<ItemDrop>()};
                 piece.m_resources[3] =new() {m_amount = 20,m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>()};


             }

         }
     }
    
     [HarmonyPatch(typeof(ObjectDB), "Awake")]
     public static class ObjectDB_Awake_Patch {
         static void Postfix(ObjectDB __instance) {

             AddPrefab();

         }
     }

     [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
     public static class ObjectDB_CopyOtherDB_Patch {
         static void Postfix(ObjectDB __instance) {

             AddPrefab();

         }
     }

    /// <summary>
    /// Order matters: the prefab is loaded and given its components before patching, because the
    /// ZNetScene patch adds this exact object.
    /// </summary>
    private void Awake() {


        AssetBundle bundle = GetAssetBundle("elevatorkg");
        Elevator = bundle.LoadAsset<GameObject>("Assets/Elevator/ElevatorKG.prefab");
        
        InitElevatorPrefab();

        harmony.PatchAll(Assembly.GetExecutingAssembly());

    }
    
    
}
