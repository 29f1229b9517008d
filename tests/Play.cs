using System;
using System.Reflection;
using UnityEngine;
using Xunit;

// The stand-in's world is one static scene, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// Starts each test from an empty world with the example's scene, and runs the player loop.
static class Play
{
    public static Scene Start(Action<Scene> beforeActivating = null)
    {
        StandIn.Player.Clear();
        Scene scene = Scene.Build();
        beforeActivating?.Invoke(scene);
        scene.Activate();
        return scene;
    }

    public static void Frames(int count, Action before = null)
    {
        for (int i = 0; i < count; i++)
        {
            before?.Invoke();
            StandIn.Player.Frame();
        }
    }

    public static void Place(Rigidbody2D body, Vector2 at)
    {
        body.position = at;
        body.linearVelocity = Vector2.zero;
    }

    /// The rope an arm steps, as ArmRig holds it.
    public static RopePoints Rope(ArmRig arm) =>
        (RopePoints)typeof(ArmRig).GetField("rope", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(arm);

    public static void Near(Vector2 expected, Vector2 actual, float within = 0.001f)
    {
        Assert.True(Vector2.Distance(expected, actual) <= within, $"expected {expected}, got {actual}");
    }
}
