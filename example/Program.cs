// The start: plays the engine's part for the scene that Scene.cs builds, loads the level XML named
// on the command line, runs frames while the camera's target moves right across the level, and
// prints what the parts did.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Each loop pass hands the engine this many seconds, so 50 passes make one second of game
    /// time.
    /// </summary>
    private const float FrameTime = 0.02f;
    /// <summary>
    /// Per frame the hero moves 10 * 0.02 = 0.2 units right, and a twentieth of that, 0.01, upward.
    /// </summary>
    private const float HeroSpeed = 10f;

    private static Scene Level;
    /// <summary>
    /// Coin count each group had at the last frame; a group is only tracked once it has held coins.
    /// </summary>
    private static Dictionary<Transform, int> GroupCoins = new Dictionary<Transform, int>();
    /// <summary>
    /// Last seen position of each vehicle that is out of its pool, so a recycled one can be
    /// reported where it was.
    /// </summary>
    private static Dictionary<Transform, Vector3> Vehicles = new Dictionary<Transform, Vector3>();
    /// <summary>
    /// Animation frame index last seen for each coin, compared each frame to count frame changes.
    /// </summary>
    private static Dictionary<Transform, int> CoinFrames = new Dictionary<Transform, int>();
    private static int CoinsSpawned, CoinsReturned, FrameChanges, VehiclesSent, VehiclesRecycled;

    public static int Main(string[] args)
    {
        // Exactly one argument, the level file, is needed; otherwise the program exits with code 2
        // before any scene is built.
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <level.xml>");
            return 2;
        }
        // Build must come first: Load works on the roots, level settings and hero that Build
        // creates and wakes.
        Level = Scene.Build();
        Level.Load(Scene.ReadLevel(args[0]));
        PrintLevel();

        Console.WriteLine();
        Console.WriteLine("Playing: the hero moves right at {0} units/s, {1} s a frame", HeroSpeed, FrameTime);
        bool isLocked = false;
        // Runs until the hero is 40 units past the level's right end; starting at x 0 with MaxX
        // 100, that is 140 / 0.2 = 700 frames, or 14 s.
        while (Level.Hero.position.x < Level.MaxX + 40f)
        {
            // The hero moves before the frame runs, so the camera's LateUpdate in that frame
            // follows the new position. The slow climb lets the zoom grow: with the camera at y 0,
            // the size stays at the minimum 5 until the hero is 3 above it, since the size is that
            // gap plus the margin 2.
            Level.Hero.position = Level.Hero.position + new Vector3(HeroSpeed * FrameTime, HeroSpeed * FrameTime * 0.05f, 0);
            EngineHost.RunFrame(FrameTime);
            Observe();

            // The camera's x tracks the hero unless its right-edge limit holds it back, so the
            // first frame the camera trails the hero by more than the small tolerance marks the
            // lock, and isLocked makes it print once.
            if (!isLocked && Level.Camera.transform.position.x < Level.Hero.position.x - 0.01f)
            {
                isLocked = true;
                Print("finish gate at x {0:0.00}: the camera stopped moving right, right edge locked at {1:0.00}, zoom frozen at size {2:0.00}",
                    Level.Gate.position.x, Level.Camera.MaxX, Level.Camera.GetComponent<Camera>().orthographicSize);
            }
        }

        Console.WriteLine();
        Console.WriteLine("After {0:0.00} s: hero at x {1:0.00}; camera view {2:0.00} .. {3:0.00}, size {4:0.00}",
            Time.time, Level.Hero.position.x, Level.Camera.MinX, Level.Camera.MaxX, Level.Camera.GetComponent<Camera>().orthographicSize);
        Console.WriteLine("Coins: {0} spawned, {1} returned to the pool, {2} animation frame changes", CoinsSpawned, CoinsReturned, FrameChanges);
        Console.WriteLine("Vehicles: {0} sent out, {1} recycled", VehiclesSent, VehiclesRecycled);
        return 0;
    }

    /// <summary>
    /// Prints what Load built: each edge with its markers, collider parts and segment groups, then
    /// the collider activators, coin groups and decorators.
    /// </summary>
    private static void PrintLevel()
    {
        Console.WriteLine("Level loaded: x {0:0.00} .. {1:0.00}", Level.MinX, Level.MaxX);
        int edgeId = 0;
        foreach (Transform edgeT in Level.EdgeRoot)
        {
            TerrainEdge edge = edgeT.GetComponent<TerrainEdge>();
            Transform cps = edgeT.Find("Control points");
            EdgeCollider2D[] cols = edgeT.GetComponents<EdgeCollider2D>();
            Console.WriteLine("Edge {0} ({1}, layer {2}): {3} control points from {4} to {5}",
                edgeId++, edge.Type, Scene.LayerNames[edgeT.gameObject.layer], cps.childCount, edge.FirstControlPointPos, edge.LastControlPointPos);
            foreach (Transform cp in cps)
            {
                WallSetting wall = cp.GetComponent<WallSetting>();
                TrafficGenerator traffic = cp.GetComponent<TrafficGenerator>();
                if (wall != null)
                    Console.WriteLine("  wall marker ({0}, {1}) at {2}", wall.WallType, wall.TexName, cp.position);
                if (traffic != null)
                    Console.WriteLine("  traffic generator at {0}, heading {1}{2}", cp.position, traffic.IsLeft ? "left" : "right",
                        traffic.TargetT != null ? " to " + traffic.TargetT.position : ", no target");
            }
            // Counts the collider parts and how many start enabled; the activators printed below
            // switch between parts.
            Console.Write("  collider parts: {0} ({1} enabled)", cols.Length, Array.FindAll(cols, c => c.enabled).Length);
            foreach (EdgeCollider2D col in cols)
                Console.Write("; {0} points from x {1:0.00}", col.points.Length, col.points[0].x + edgeT.position.x);
            Console.WriteLine();
            Console.Write("  segments:");
            foreach (Transform group in edge.EdgeSegmentsRoot.transform)
                Console.Write(" {0} {1} (order {2})", group.name, group.childCount, group.GetComponent<UnityEngine.Rendering.SortingGroup>().sortingOrder);
            Console.WriteLine();
        }
        foreach (EdgeColliderActivator activator in UnityEngine.Object.FindObjectsOfType<EdgeColliderActivator>())
            Console.WriteLine("Collider activator at {0}: enables the part from x {1:0.00}, disables the part from x {2:0.00}", activator.transform.position,
                activator.ColliderToActivate.points[0].x, activator.ColliderToDeActivate.points[0].x);

        foreach (Transform groupT in Level.CoinRoot)
            Console.WriteLine("Coin group: {0} from {1} to {2}", groupT.GetComponent<CoinController>().IsDiagonal ? "diagonal" : "box or curve",
                groupT.Find("min").position, groupT.Find("max").position);
        foreach (Transform decorT in Level.DecorRoot)
            Console.WriteLine("Decorator {0} at {1}, rotation {2}, scale {3}",
                decorT.GetComponent<SpriteRenderer>().sprite.name, decorT.position, decorT.eulerAngles, decorT.localScale);
    }

    // what changed in this frame
    private static void Observe()
    {
        // A snapshot of this frame's groups; a tracked group missing from it has left together
        // with its remaining coins.
        List<Transform> groups = new List<Transform>();
        foreach (Transform groupT in Level.CoinRoot)
            groups.Add(groupT);
        // Iterates over a copy of the keys because entries are removed inside the loop.
        foreach (Transform groupT in new List<Transform>(GroupCoins.Keys))
        {
            if (!groups.Contains(groupT))
            {
                CoinsReturned += GroupCoins[groupT];
                Print("coin group from x {0:0.00}: its last {1} coins went back to the pool, then the empty group did", groupT.Find("min").position.x, GroupCoins[groupT]);
                GroupCoins.Remove(groupT);
            }
        }
        foreach (Transform groupT in groups)
        {
            int count = 0;
            foreach (Transform coinT in groupT)
            {
                // Only children that carry a Coin are counted, so the min and max markers are
                // skipped.
                if (coinT.GetComponent<Coin>() == null)
                    continue;
                count++;
                int frame = 0;
                // The frame is the index of the first child whose renderer is enabled; if none is,
                // the loop stops at the last child. A coin seen for the first time records its
                // frame without counting a change.
                while (!coinT.GetChild(frame).GetComponent<SpriteRenderer>().enabled && frame < coinT.childCount - 1)
                    frame++;
                int last;
                if (CoinFrames.TryGetValue(coinT, out last) && last != frame)
                    FrameChanges++;
                CoinFrames[coinT] = frame;
            }
            int before;
            GroupCoins.TryGetValue(groupT, out before);
            // A group that goes from no coins to some counts as a spawn; one that loses coins
            // reports the difference, so 5 before and 3 now gives 2 returned.
            if (count > before && before == 0)
            {
                CoinsSpawned += count;
                Print("coin group from x {0:0.00} spawned {1} coins (camera right edge {2:0.00})", groupT.Find("min").position.x, count, Level.Camera.MaxX);
            }
            else if (count < before)
            {
                CoinsReturned += before - count;
                Print("coin group from x {0:0.00}: {1} coins went back to the pool (camera left edge {2:0.00})", groupT.Find("min").position.x, before - count, Level.Camera.MinX);
            }
            // Groups that have never held coins stay out of the table, so the removal check above
            // never reports them.
            if (count > 0 || before > 0)
                GroupCoins[groupT] = count;
        }

        List<Transform> vehicles = new List<Transform>();
        // Vehicles are found as tagged children of the edges, where the traffic generator parents
        // them. One no longer there counts as recycled, and the same transform sent out again
        // counts as a new send.
        foreach (Transform edgeT in Level.EdgeRoot)
            foreach (Transform t in edgeT)
                if (t.tag == "DecorVehicle")
                    vehicles.Add(t);
        // A copy of the keys again, because entries are removed in the loop.
        foreach (Transform t in new List<Transform>(Vehicles.Keys))
        {
            if (!vehicles.Contains(t))
            {
                VehiclesRecycled++;
                Print("vehicle back in the pool, last at {0}", Vehicles[t]);
                Vehicles.Remove(t);
            }
        }
        foreach (Transform t in vehicles)
        {
            if (!Vehicles.ContainsKey(t))
            {
                VehiclesSent++;
                Print("vehicle sent out at {0} with sprite {1}", t.position, t.GetComponent<SpriteRenderer>().sprite.name);
            }
            // The position is refreshed every frame so that the recycle message shows where the
            // vehicle was last seen.
            Vehicles[t] = t.position;
        }
    }

    private static void Print(string format, params object[] args)
    {
        // Each line starts with the engine time, right-aligned in six characters with two
        // decimals.
        Console.WriteLine("t={0,6:0.00}  {1}", Time.time, string.Format(format, args));
    }
}
