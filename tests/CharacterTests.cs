/*
 * Tests the character as a whole: what set-up switches off, which colliders the character owns and
 * which pairs it lets collide, the capped torque that turns a tilted head upright, the head's
 * friction while steered, and ResetPose letting go and returning each part to rest. Each test
 * builds a scene with Play.Start and steps it with StandIn.Player.Frame.
 */
using System.Reflection;
using UnityEngine;
using Xunit;

public class CharacterTests
{
    [Fact]
    public void SetUpSwitchesOffTheSpareLinksAndLetsOnlyTheHeadCollideWithTheFeet()
    {
        Scene scene = Play.Start();
        Collider2D head = scene.Head.GetComponent<Collider2D>();
        Collider2D left = scene.LeftHand.GetComponent<Collider2D>();
        Collider2D right = scene.RightHand.GetComponent<Collider2D>();

        // links is private, so reflection reads the first one to check that it is switched off and
        // not owned.
        Rigidbody2D link = ((Rigidbody2D[])typeof(ArmRig).GetField("links", BindingFlags.Instance | BindingFlags.NonPublic)
            .GetValue(scene.LeftArm))[0];

        Assert.False(link.gameObject.activeSelf);
        Assert.False(scene.Character.Owns(link.GetComponent<Collider2D>()));
        Assert.Equal(0.35f, scene.LeftHand.Body.mass);
        Assert.True(scene.RightHand.Body.freezeRotation);
        Assert.True(scene.Character.Owns(head) && scene.Character.Owns(left) && scene.Character.Owns(right));
        Assert.False(scene.Character.Owns(scene.Floor));
        Assert.True(Physics2D.GetIgnoreCollision(left, right));
        Assert.False(Physics2D.GetIgnoreCollision(head, left));
        // The head's inertia is 0.245, to four places; total mass 1.7 is 1 plus two feet of 0.35.
        Assert.Equal(4f * 0.35f * 0.35f / 2f, scene.Head.inertia, 4);
        Assert.Equal("Head, loose", head.sharedMaterial.name);
        Assert.Equal(1f + 0.35f + 0.35f, scene.Character.TotalMass, 4);
    }

    [Fact]
    public void ATiltedHeadTurnsBackUprightWithItsTorqueCapped()
    {
        Scene scene = Play.Start();
        scene.Head.rotation = 30f;
        StandIn.Player.Frame();
        // The spring asks for three times the cap at 30 degrees, so the first step turns it by the cap.
        Assert.Equal(-60f / scene.Head.inertia * Mathf.Rad2Deg * Time.fixedDeltaTime, scene.Head.angularVelocity, 2);
        // After 50 more frames the head must be within one degree of upright.
        Play.Frames(50);
        Assert.InRange(scene.Head.rotation, -1f, 1f);
    }

    [Fact]
    public void ASteeredHeadIsFrictionlessAndLooseAgainAfter()
    {
        Scene scene = Play.Start(built => Scene.Set(built.Character, "headFriction", 0.6f));
        Collider2D head = scene.Head.GetComponent<Collider2D>();
        // Steering sets the head's friction to 0, and ending it restores the 0.6 given as
        // headFriction through Play.Start.
        scene.Character.SetHeadSteered(true);
        Assert.Equal(0f, head.sharedMaterial.friction);
        scene.Character.SetHeadSteered(false);
        Assert.Equal(0.6f, head.sharedMaterial.friction);
    }

    [Fact]
    public void ResetPoseLetsGoAndPutsEveryPartBackAtRest()
    {
        Scene scene = Play.Start();
        Vector2 head = scene.Head.position, hand = scene.LeftHand.Body.position;
        float turn = scene.LeftHand.Body.rotation;
        Play.Frames(40, () => scene.LeftHand.Stick());
        scene.Head.rotation = 40f;
        Assert.True(scene.LeftHand.IsStuck);

        // Checked right after the hold: the pin is released, the head is back at its start place,
        // upright and still, the foot at its start place and turn on both body and transform, and
        // the rope is laid straight with its middle point midway between socket and ankle.
        scene.Character.ResetPose();
        Assert.False(scene.LeftHand.IsStuck);
        Assert.Equal(head, scene.Head.position);
        Assert.Equal(0f, scene.Head.rotation);
        Assert.Equal(Vector2.zero, scene.Head.linearVelocity);
        Assert.Equal(hand, scene.LeftHand.Body.position);
        Assert.Equal(turn, scene.LeftHand.Body.rotation);
        Assert.Equal(hand, (Vector2)scene.LeftHand.transform.position);
        Assert.Equal(scene.LeftArm.Ankle, scene.LeftArm.ReachPivot);
        RopePoints rope = Play.Rope(scene.LeftArm);
        Play.Near(scene.LeftArm.Ankle, rope.GetPoint(rope.Count));
        Play.Near(Vector2.Lerp(rope.GetPoint(0), scene.LeftArm.Ankle, 0.5f), rope.GetPoint(rope.Count / 2));
    }
}
