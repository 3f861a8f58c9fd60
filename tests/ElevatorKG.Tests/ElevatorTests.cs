// One test a job, through the example's world; the scene is one per process, so the plug-in wakes once for the class.
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Mod = ElevatorKG.ElevatorKG;

public class ElevatorTests
{
    const string Up = "KGTEST/platform/Buttonplat/Up", Down = "KGTEST/platform/Buttonplat/Down", Stop = "KGTEST/platform/Buttonplat/Stop";
    /// <summary>
    /// Built once, when the class is first used: the plug-in, the content, the player on Game.Spot
    /// and this elevator under the player. Every test adds to this same scene and shares its
    /// statics.
    /// </summary>
    static readonly GameObject Placed = Game.World();
    /// <summary>
    /// Counts the elevators placed, so the nth one stands 20·n to the right of Game.Spot (x offsets
    /// 20, 40, 60, …). Effects tells elevators apart by this x alone.
    /// </summary>
    static int apart;

    // Each test's own elevator stands on a spot of its own, away from the player.
    static GameObject PlaceApart() => Game.Place(Game.Spot + new Vector3(++apart * 20f, 0f, 0f));
    static Mod.ElevatorScript Script(GameObject elevator) => elevator.GetComponent<Mod.ElevatorScript>();
    static string State(GameObject elevator) => Script(elevator).znet.GetZDO().GetString("State", "off");
    static void Press(GameObject elevator, string button) => elevator.transform.Find(button).GetComponent<Mod.Button>().Interact(Player.m_localPlayer, false);

    /// <summary>
    /// Each step is one FixedUpdate. Going up, the tests show 0.02 a step: 10 steps lift the
    /// platform 0.2, and 50 steps lift it 1.0.
    /// </summary>
    static void Steps(int count)
    {
        for (var i = 0; i < count; i++) MonoBehaviour.FixedStep();
    }

    // The effects at the elevator's wheels, named with the timeout of their TimedDestruction.
    static string[] Effects(GameObject elevator) => Resources.FindObjectsOfTypeAll(typeof(GameObject)).Cast<GameObject>()
        .Where(o => o.name.StartsWith("vfx_") && o.transform.position.x == elevator.transform.position.x)
        .Select(o => o.name + o.GetComponent<TimedDestruction>()?.m_timeout).ToArray();

    // The direction each wheel (first, first2, second, second2) turns in over the steps.
    static int[] Turns(GameObject elevator, int steps)
    {
        var wheels = new[] { "first", "first2", "second", "second2" }.Select(wheel => elevator.transform.Find("KGTEST/SPINS/" + wheel)).ToArray();
        var before = wheels.Select(wheel => wheel.rotation).ToArray();
        Steps(steps);
        // For a turn of θ about the wheel's own z axis, the turn from before to after has z =
        // sin(θ/2). Its sign is therefore the direction: +1 for a positive turn under 180°, −1 for
        // a negative one, 0 for none.
        return wheels.Select((wheel, i) => Math.Sign((Quaternion.Inverse(before[i]) * wheel.rotation).z)).ToArray();
    }

    [Fact]
    public void LoadingThePlugInTakesTheElevatorOutOfTheBundleWithItsButtons()
    {
        Assert.Equal("ElevatorKG", Mod.Elevator.name);
        Assert.NotNull(Mod.Elevator.GetComponent<Mod.ElevatorScript>());
        foreach (var button in new[] { Up, Down, Stop, "KGTEST/Down" }) Assert.NotNull(Mod.Elevator.transform.Find(button).GetComponent<Mod.Button>());
    }

    [Fact]
    public void TheElevatorIsAHammerPieceOnceWithItsStationAndRecipe()
    {
        Assert.Contains(Mod.Elevator, ZNetScene.instance.m_prefabs);
        var hammer = (PieceTable)Resources.FindObjectsOfTypeAll(typeof(PieceTable)).Single();
        // A second load, as on entering a world again, makes a fresh ObjectDB and ZNetScene. The
        // elevator must turn up in the new scene's prefabs but stay on the hammer's table only
        // once.
        Game.Load();
        Assert.Same(Mod.Elevator, ZNetScene.instance.GetPrefab("ElevatorKG"));
        Assert.Single(hammer.m_pieces, Mod.Elevator);
        var piece = Mod.Elevator.GetComponent<Piece>();
        Assert.Equal("piece_artisanstation", piece.m_craftingStation.name);
        Assert.Equal(new[] { "2 Chain", "10 Iron", "20 IronNails", "20 Wood" }, piece.m_resources.Select(need => need.m_amount + " " + need.m_resItem.name));
    }

    [Fact]
    public void APlacedElevatorStandsAtItsSavedHeightAndAPreviewDoesNothing()
    {
        Assert.Equal(0f, Script(PlaceApart()).CurrentHeight);
        var saved = new ZDO();
        saved.Set("ElevatorFloat", 5f);
        // The next view to wake takes this ZDO and clears m_initZDO, so only the elevator placed
        // next loads height 5.
        ZNetView.m_initZDO = saved;
        var loaded = Script(PlaceApart());
        Assert.Equal(Game.Spot.y + 5f, loaded.Platform.position.y, 3);
        Assert.Equal(7.2f, loaded.Line1.GetPosition(0).y, 3);
        Assert.Equal(7.2f, loaded.Line2.GetPosition(0).y, 3);
        // A view that wakes with this flag set gets no ZDO. The flag is cleared before stepping,
        // so later elevators get ZDOs again.
        ZNetView.m_forceDisableInit = true;
        var preview = Script(PlaceApart());
        ZNetView.m_forceDisableInit = false;
        Steps(1);
        Assert.Null(preview.Platform);
    }

    [Fact]
    public void ButtonsSetTheStateAndShowTheUseKey()
    {
        var elevator = PlaceApart();
        Assert.Equal("[<color=yellow><b>E</b></color>] Up", elevator.transform.Find(Up).GetComponent<Mod.Button>().GetHoverText());
        foreach (var (button, state) in new[] { (Up, "up"), (Down, "down"), (Stop, "off"), ("KGTEST/Down", "down"), (Stop, "off") })
        {
            Press(elevator, button);
            Assert.Equal(state, State(elevator));
        }
    }

    [Fact]
    public void TheElevatorTravelsWithinItsLimitsWithSoundWheelsAndEffects()
    {
        var elevator = PlaceApart();
        var script = Script(elevator);
        var sound = elevator.GetComponentInChildren<ZSFX>();
        Press(elevator, Down);
        Steps(1);
        // At height 0, Down stops at the lower limit within one step.
        Assert.Equal(("off", 0f), (State(elevator), script.CurrentHeight));
        Press(elevator, Up);
        Assert.Equal(new[] { 1, 1, -1, -1 }, Turns(elevator, 10));
        Assert.Equal(Game.Spot.y + 0.2f, script.Platform.position.y, 3);
        Assert.Equal(0.288f, script.Line2.GetPosition(0).y, 3);
        Assert.True(sound.IsPlaying());
        Steps(19);
        Assert.Empty(Effects(elevator));
        Steps(1);
        Assert.Equal(8, Effects(elevator).Length);
        // Sparks carry no TimedDestruction, so nothing is appended to their name. Smoke shows its
        // timeout of 2.
        Assert.Equal(new[] { "vfx_HitSparks(Clone)", "vfx_Smoked(Clone)2" }, Effects(elevator).Distinct());
        Steps(440);
        // 10 + 19 + 1 + 440 = 470 steps, more than the 465 needed at 0.02 a step to reach 9.3, so
        // the stop here is the upper limit.
        Assert.Equal(("off", 9.3f), (State(elevator), script.CurrentHeight));
        Assert.False(sound.IsPlaying());
        Press(elevator, Down);
        Assert.Equal(new[] { -1, -1, 1, 1 }, Turns(elevator, 10));
        // Going down is 0.015 a step: 9.3 − 10 × 0.015 = 9.15. The 610 steps still needed to reach
        // 0 fit within the next 700.
        Assert.Equal(9.15f, script.CurrentHeight, 3);
        Steps(700);
        Assert.Equal(("off", 0f), (State(elevator), script.CurrentHeight));
        Assert.False(sound.IsPlaying());
    }

    [Fact]
    public void ThePlayerOnThePlatformIsLiftedGoingUpOnly()
    {
        var player = Player.m_localPlayer.transform;
        var start = player.position.y;
        // Uses the shared Placed elevator because it is the one under the player on Game.Spot.
        Press(Placed, Up);
        Steps(10);
        Assert.Equal(start + 0.1f, player.position.y, 3);
        Press(Placed, Down);
        Steps(5);
        Press(Placed, Stop);
        Steps(1);
        // Going down and stopping leave the player where the way up put them.
        Assert.Equal(start + 0.11f, player.position.y, 3);
        Assert.False(Placed.GetComponentInChildren<ZSFX>().IsPlaying());
    }

    [Fact]
    public void ASecondViewOfTheSameElevatorFollowsTheFirstAndTakesItsHeight()
    {
        var first = PlaceApart();
        Press(first, Up);
        Steps(50);
        ZNetView.m_initZDO = Script(first).znet.GetZDO();
        var second = PlaceApart();
        Steps(30);
        // The second view counts only its own 30 steps, giving 0.6. The first has run 50 + 30 = 80
        // steps, giving 1.6, which Stop then hands to both.
        Assert.Equal(0.6f, Script(second).CurrentHeight, 3);
        Assert.Empty(Effects(second));
        Press(first, Stop);
        Assert.Equal(1.6f, Script(second).CurrentHeight, 3);
        Assert.Equal(1.6f, Script(second).znet.GetZDO().GetFloat("ElevatorFloat", 0f), 3);
        Press(second, Down);
        // Pressing a button on the second view moves ownership to it. The state still reaches the
        // first view through the shared ZDO.
        Assert.Equal(("down", true, false), (State(first), Script(second).znet.IsOwner(), Script(first).znet.IsOwner()));
        Press(second, Stop);
    }
}
