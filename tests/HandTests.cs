/*
 * Tests how a hand sticks, slips and lets go. Stick pins a hand touching a surface and pulls one
 * that is only in reach, and Release brings collision back once the hand is clear. Holds on the
 * steep face slip after a delay, throwing dust, while grippy faces, flat surfaces and loose bodies
 * hold. Grab calls Stick on both hands and is passed to Play.Frames; UnderLedge sets a level hand
 * by the ledge's underside.
 */
using System;
using UnityEngine;
using Xunit;

public class HandTests
{
    private static Action Grab(Scene scene) => () =>
    {
        scene.LeftHand.Stick();
        scene.RightHand.Stick();
    };

    // Puts a hand, level, with the top of its palm the given gap under the ledge.
    private static void UnderLedge(ArmHand hand, float x, float gap)
    {
        CapsuleCollider2D palm = hand.GetComponent<CapsuleCollider2D>();
        hand.Body.rotation = 0f;
        // 3.95 is the underside the pin is expected at; taking away the gap and half the capsule's
        // height puts the palm's top gap below it, and a negative gap sinks the palm in.
        Play.Place(hand.Body, new Vector2(x, 3.95f - gap - palm.size.y / 2f));
    }

    [Fact]
    public void StickPinsAHandTouchingASurfaceAndPullsOneThatIsOnlyInReach()
    {
        Scene scene = Play.Start();
        // One frame first, so Start has run before the hands are placed.
        StandIn.Player.Frame();
        // The left palm, 0.02 under, counts as touching and is pinned; the right, 0.1 under, is
        // only in reach and is pulled up instead.
        UnderLedge(scene.LeftHand, -1.6f, 0.02f);
        UnderLedge(scene.RightHand, -1.0f, 0.1f);
        scene.LeftHand.Stick();
        scene.RightHand.Stick();

        HingeJoint2D pin = scene.LeftHand.GetComponent<HingeJoint2D>();
        Assert.True(scene.LeftHand.IsAnchored);
        // A null connectedBody pins to the world, at the underside's height, and the palm then
        // ignores the ledge.
        Assert.Null(pin.connectedBody);
        Assert.Equal(3.95f, pin.connectedAnchor.y, 3);
        Assert.True(Physics2D.GetIgnoreCollision(scene.LeftHand.GetComponent<Collider2D>(), scene.Ledge));
        Assert.False(scene.RightHand.IsStuck);
        Assert.True(scene.RightHand.HasSomethingInReach);
        StandIn.Player.Frame();
        Assert.True(scene.RightHand.Body.linearVelocity.y > 0f, "pulled up towards the ledge");
        scene.LeftHand.Stick();
        // A second Stick on a pinned hand must not add another hinge.
        Assert.Single(scene.LeftHand.GetComponents<HingeJoint2D>());

        // A palm sunk past its radius into the ledge, off the ledge's centre, is pinned where it is.
        scene.LeftHand.Release();
        StandIn.Player.Frame();
        // Sunk 0.1 in at x -1.05, the pin's world point stays on the underside at that x and its
        // local anchor sits 0.08 up the palm.
        UnderLedge(scene.LeftHand, -1.05f, -0.1f);
        scene.LeftHand.Stick();
        pin = scene.LeftHand.GetComponent<HingeJoint2D>();
        Play.Near(new Vector2(-1.05f, 3.95f), pin.connectedAnchor);
        Play.Near(new Vector2(0f, 0.08f), pin.anchor);
    }

    [Fact]
    public void AHandThatMovedFindsWhatIsNearItNow()
    {
        Scene scene = Play.Start();
        UnderLedge(scene.LeftHand, -1.6f, 0.1f);
        Assert.True(scene.LeftHand.HasSomethingInReach);
        // Moved to (0, 3) with nothing near; a frame later reach is empty and Stick does nothing.
        Play.Place(scene.LeftHand.Body, new Vector2(0f, 3f));
        StandIn.Player.Frame();
        Assert.False(scene.LeftHand.HasSomethingInReach);
        scene.LeftHand.Stick();
        Assert.False(scene.LeftHand.IsStuck);
    }

    [Fact]
    public void AHandNeverSticksToBungoAndPrefersAFixedSurfaceToANearerLooseBody()
    {
        Scene scene = Play.Start();
        Play.Place(scene.LeftHand.Body, scene.Head.position + new Vector2(-0.45f, 0f));
        Assert.False(scene.LeftHand.HasSomethingInReach);

        // Beside the crate, 0.01 from it, and 0.1 above the floor.
        Play.Place(scene.Head, new Vector2(-1.8f, 1f));
        float half = scene.RightHand.GetComponent<CapsuleCollider2D>().size.y / 2f;
        scene.RightHand.Body.rotation = 0f;
        Play.Place(scene.RightHand.Body, new Vector2(-2.75f + 0.09f, half + 0.1f));
        scene.RightHand.Stick();
        Assert.False(scene.RightHand.IsStuck);

        // Higher up, only the crate is in reach: the hand holds it.
        Play.Place(scene.RightHand.Body, new Vector2(-2.75f + 0.09f, half + 0.3f));
        // After a frame, Stick holds the crate's body itself, so the hand is stuck yet not
        // anchored to the world.
        StandIn.Player.Frame();
        scene.RightHand.Stick();
        Assert.True(scene.RightHand.IsStuck);
        Assert.False(scene.RightHand.IsAnchored);
        Assert.Equal(scene.Crate.GetComponent<Rigidbody2D>(), scene.RightHand.HeldBody);
    }

    [Fact]
    public void ReleaseLetsGoAndTheSurfaceCollidesAgainOnceTheHandIsClear()
    {
        Scene scene = Play.Start();
        Collider2D palm = scene.LeftHand.GetComponent<Collider2D>();
        Play.Frames(5, Grab(scene));
        // Release keeps the ledge ignored until the hand is clear; 20 frames later the hinge is
        // gone and collision is back.
        scene.LeftHand.Release();
        Assert.False(scene.LeftHand.IsStuck);
        Assert.True(Physics2D.GetIgnoreCollision(palm, scene.Ledge));
        Play.Frames(20);
        Assert.Null(scene.LeftHand.GetComponent<HingeJoint2D>());
        Assert.False(Physics2D.GetIgnoreCollision(palm, scene.Ledge));
    }

    [Fact]
    public void AReleasedSurfaceStaysIgnoredWhileTheHandIsSunkInIt()
    {
        Scene scene = Play.Start();
        Collider2D palm = scene.LeftHand.GetComponent<Collider2D>();
        UnderLedge(scene.LeftHand, -1.6f, -0.1f);
        scene.LeftHand.Stick();
        scene.LeftHand.Release();
        // Sunk 0.1 in, the palm still ignores the ledge a frame after Release, and no longer does
        // 12 frames later.
        StandIn.Player.Frame();
        Assert.True(Physics2D.GetIgnoreCollision(palm, scene.Ledge));
        Play.Frames(12);
        Assert.False(Physics2D.GetIgnoreCollision(palm, scene.Ledge));
    }

    [Fact]
    public void AHoldOnTheSteepFaceSlipsAfterItsDelayAndLetsGoWhereTheFaceEnds()
    {
        Scene scene = Play.Start();
        ArmHand hand = scene.RightHand;
        Play.Frames(5, Grab(scene));
        Assert.True(hand.IsStuck);
        // Twenty more frames of gripping must not slip yet, while within five more the hold slips
        // and the hand has moved down.
        Play.Frames(20, Grab(scene));
        Assert.False(hand.IsSlipping);
        float top = hand.Body.position.y;
        Play.Frames(5, Grab(scene));
        Assert.True(hand.IsSlipping);
        Assert.True(hand.Body.position.y < top);

        int frames = 0;
        while (hand.IsStuck && frames++ < 50) Play.Frames(1, Grab(scene));
        Assert.False(hand.IsStuck);
        Assert.True(hand.Body.position.y < 1.6f, "let go at the face's lower end");
        Assert.False(hand.HasSomethingInReach, "the face it slid off is refused");
    }

    [Fact]
    public void AHoldSlippingDownTheFaceStopsAtSomethingSolidBelowAndStaysStuck()
    {
        // A small step, tilted -20 and set in the face's own frame below the hold, stops the
        // slide.
        Scene scene = Play.Start(built => Scene.Box(built.Level, "Step",
            built.Face.transform.TransformPoint(new Vector2(-0.25f, -0.3f)), new Vector2(0.2f, 0.1f), -20f));
        Play.Frames(40, Grab(scene));
        Vector2 held = scene.RightHand.Body.position;
        Play.Frames(40, Grab(scene));
        Assert.True(scene.RightHand.IsStuck);
        Assert.False(scene.RightHand.IsSlipping);
        // The place after 80 frames equals that after 40: the hand rests on the step, still stuck
        // and above 2.25.
        Assert.Equal(held, scene.RightHand.Body.position);
        Assert.True(held.y > 2.25f, "above the step");
    }

    [Fact]
    public void EachSlipStepThrowsAPuffAtTheHoldThatFadesOut()
    {
        Scene scene = Play.Start();
        ArmHand hand = scene.RightHand;
        int frames = 0;
        while (!hand.IsSlipping && frames++ < 40) Play.Frames(1, Grab(scene));
        // Slipping started, then four more frames, makes five slip steps and so five puffs; the
        // newest, index 4, must be within 0.3 of the hand.
        Play.Frames(4, Grab(scene));
        ParticleSystem dust = hand.GetComponentInChildren<ParticleSystem>();
        ParticleSystem.Particle[] puffs = new ParticleSystem.Particle[8];
        Assert.Equal(5, dust.GetParticles(puffs));
        Assert.True(Vector2.Distance(puffs[4].position, hand.Body.position) < 0.3f);
        float alpha = puffs[0].GetCurrentColor(dust).a;
        StandIn.Player.Frame();
        dust.GetParticles(puffs);
        // The first puff's alpha drops over one frame, and every puff is gone 40 frames on.
        Assert.True(puffs[0].GetCurrentColor(dust).a < alpha, "fades");
        Play.Frames(40);
        Assert.Equal(0, dust.particleCount);
    }

    [Fact]
    public void HoldsOnAGrippyFaceAFlatFaceOrALooseBodyDoNotSlip()
    {
        // With Grippy on the face neither hand moves through 50 more frames of gripping.
        Scene scene = Play.Start(built => built.Face.gameObject.AddComponent<Grippy>());
        Play.Frames(10, Grab(scene));
        Vector2 right = scene.RightHand.Body.position, left = scene.LeftHand.Body.position;
        Play.Frames(50, Grab(scene));
        Assert.True(scene.RightHand.IsStuck && scene.LeftHand.IsStuck);
        Assert.Equal(right, scene.RightHand.Body.position);
        Assert.Equal(left, scene.LeftHand.Body.position);

        scene.RightHand.Release();
        Play.Place(scene.Head, new Vector2(-1.8f, 1f));
        Play.Place(scene.RightHand.Body, new Vector2(-2.75f + 0.09f, 0.5f));
        StandIn.Player.Frame();
        // The right hand then grips the loose crate, calling Stick each frame without slipping,
        // and ends holding a body.
        Play.Frames(20, () =>
        {
            scene.RightHand.Stick();
            Assert.False(scene.RightHand.IsSlipping);
        });
        Assert.NotNull(scene.RightHand.HeldBody);
    }

    [Fact]
    public void AHandWhoseSpriteHasNoMaterialSlipsWithoutDust()
    {
        // With no sprite material the hold still slips within 40 frames, but no dust particle
        // system is made under the hand.
        Scene scene = Play.Start(built => built.RightHand.GetComponent<SpriteRenderer>().sharedMaterial = null);
        bool slipped = false;
        Play.Frames(40, () =>
        {
            Grab(scene)();
            slipped |= scene.RightHand.IsSlipping;
        });
        Assert.True(slipped);
        Assert.Null(scene.RightHand.GetComponentInChildren<ParticleSystem>());
    }
}
