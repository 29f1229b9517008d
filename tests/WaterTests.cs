/*
 * Checks the water mesh that Play.Start builds, reading it each time through the MeshFilter's
 * sharedMesh: its column layout and ripples in play, the end taper, bottom inset and colour
 * settings, when it is rebuilt, and what disabling does.
 */
using UnityEngine;
using Xunit;

public class WaterTests
{
    private static Mesh Mesh(Scene scene) => scene.Water.GetComponent<MeshFilter>().sharedMesh;

    [Fact]
    public void TheWaterIsAMeshOfColumnsWhoseSurfaceRipplesInPlay()
    {
        Scene scene = Play.Start();
        Vector3[] vertices = Mesh(scene).vertices;
        // 25 columns of three vertices; the 24 gaps each hold two quads of six indices.
        Assert.Equal(25 * 3, vertices.Length);
        Assert.Equal(24 * 2 * 6, Mesh(scene).triangles.Length);
        Assert.Equal(30, scene.Water.GetComponent<MeshRenderer>().sortingOrder);
        for (int column = 0; column < 25; column++)
        {
            Assert.Equal(0f, vertices[3 * column].y);
            // Vertex 2 of a column is its surface, allowed 0.02 of ripple around 0.25.
            Assert.InRange(vertices[3 * column + 2].y, 0.25f - 0.02f, 0.25f + 0.02f);
        }
        Play.Frames(5);
        // Vertex 5 is column 1's surface vertex.
        Assert.NotEqual(vertices[5].y, Mesh(scene).vertices[5].y);
    }

    [Fact]
    public void TheEndsTaperTheBottomIsInsetAndColoursAreLinearUnderLinearLighting()
    {
        // Settings go in before activation so the first build already uses them.
        Scene scene = Play.Start(built =>
        {
            Scene.Set(built.Water, "endTaper", new Vector2(1f, 1f));
            Scene.Set(built.Water, "bottomInset", new Vector2(0.5f, 0.25f));
            QualitySettings.activeColorSpace = ColorSpace.Linear;
        });
        Vector3[] vertices = Mesh(scene).vertices;
        Assert.Equal(0f, vertices[2].y);
        Assert.Equal(0f, vertices[vertices.Length - 1].y);
        Assert.Equal(0.5f, vertices[0].x);
        // The last column's bottom vertex sits 0.25 in from x = 3.
        Assert.Equal(3f - 0.25f, vertices[vertices.Length - 3].x);
        Assert.Equal(new Color(0.36f, 0.66f, 0.6f, 0.62f).linear, Mesh(scene).colors[0]);
    }

    [Fact]
    public void HiddenInPlayTheMeshIsNotRebuiltAndInEditModeItStandsStill()
    {
        Scene scene = Play.Start();
        Vector3[] vertices = Mesh(scene).vertices;
        scene.Water.GetComponent<MeshRenderer>().isVisible = false;
        Play.Frames(5);
        // The same array comes back, so hidden water was not rebuilt.
        Assert.Same(vertices, Mesh(scene).vertices);

        Application.isPlaying = false;
        scene.Water.GetComponent<MeshRenderer>().isVisible = true;
        Play.Frames(1);
        vertices = Mesh(scene).vertices;
        Play.Frames(5);
        Assert.NotSame(vertices, Mesh(scene).vertices);
        // Rebuilt each frame in edit mode, yet the values stay put.
        Assert.Equal(vertices, Mesh(scene).vertices);
    }

    [Fact]
    public void DisablingDestroysTheMeshAndClearsTheFilter()
    {
        Scene scene = Play.Start();
        Mesh mesh = Mesh(scene);
        scene.Water.enabled = false;
        Assert.Null(Mesh(scene));
        StandIn.Player.Frame();
        // Unity's == reports true for an object destroyed after the frame.
        Assert.True(mesh == null);
    }
}
