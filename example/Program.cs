using System.Collections.Generic;
using UnityEngine;

/// Plays the host: builds the scene, switches it on and runs the engine's loop. Like a player's
/// controls, it holds both hands' grab for the first part of the run, then lets go, and at the
/// end puts Bungo back where it started.
public static class Program
{
    public static void Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : 300;
        int grabbing = frames * 3 / 5;
        Scene scene = Scene.Build();
        scene.Activate();
        for (int frame = 1; frame <= frames; frame++)
        {
            if (frame <= grabbing)
            {
                scene.LeftHand.Stick();
                scene.RightHand.Stick();
            }
            else if (frame == grabbing + 1)
            {
                scene.LeftHand.Release();
                scene.RightHand.Release();
            }
            StandIn.Player.Frame();
            if (frame % 25 == 0) Report("frame " + frame, scene);
        }
        scene.Character.ResetPose();
        Report("reset", scene);
    }

    private static void Report(string when, Scene scene)
    {
        System.Console.WriteLine(
            $"{when}: head {scene.Head.position} {scene.Head.rotation:F1}°; left {Arm(scene.LeftArm)}; " +
            $"right {Arm(scene.RightArm)}; water {scene.Water.GetComponent<MeshFilter>().sharedMesh.vertices.Length} vertices");
    }

    private static string Arm(ArmRig arm)
    {
        List<Vector2> spine = new List<Vector2>();
        arm.TryGetSpine(spine);
        string held = arm.Hand.HeldBody != null ? arm.Hand.HeldBody.name : "nothing";
        return $"stuck {arm.Hand.IsStuck}, slipping {arm.Hand.IsSlipping}, holding {held}, " +
            $"spine {spine[0]}..{spine[spine.Count - 1]}";
    }
}
