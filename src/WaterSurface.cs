using System.Collections.Generic;
using UnityEngine;

/// Water, drawn the same way as WaterTrail: built in code, nothing to attach
/// beyond this script, with its mesh never saved. The whole body is blue out
/// to a surface that bobs gently on top of it, and its ends can be tapered
/// down and its bottom drawn in from either side.
[ExecuteAlways]
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class WaterSurface : MonoBehaviour
{
    [SerializeField] private float width = 3f;
    [SerializeField] private float depth = 0.25f;
    [SerializeField] private Vector2 bottomInset; // m the bottom is drawn in from the left and right
    [SerializeField] private Vector2 endTaper; // m over which the left and right ends fall to nothing

    [Header("Surface")]
    [SerializeField] private float waveHeight = 0.02f; // m, either way from the resting surface
    [SerializeField] private float waveLength = 0.9f; // m between crests
    [SerializeField] private float waveSpeed = 0.5f; // m/s
    [SerializeField] private float surfaceThickness = 0.045f; // m, the pale band at the top

    [Header("Look")]
    [SerializeField] private Color bodyColor = new Color(0.36f, 0.66f, 0.6f, 0.62f);
    [SerializeField] private Color surfaceColor = new Color(0.88f, 1f, 0.96f, 0.92f);
    [SerializeField] private int sortingOrder = 30;

    private const float ColumnsPerMetre = 8f;

    private readonly List<Vector3> vertices = new List<Vector3>();
    private readonly List<Color> colors = new List<Color>();
    private readonly List<int> triangles = new List<int>();

    private Mesh mesh;
    private MeshRenderer meshRenderer;

    private void OnEnable()
    {
        mesh = new Mesh();
        mesh.name = "Water Surface";
        // The mesh is never written to the scene. OnDisable destroys it and OnEnable makes a fresh
        // one.
        mesh.hideFlags = HideFlags.DontSave;
        mesh.MarkDynamic();

        GetComponent<MeshFilter>().sharedMesh = mesh;
        meshRenderer = GetComponent<MeshRenderer>();
        Rebuild();
    }

    private void OnDisable()
    {
        if (mesh == null)
        {
            return;
        }
        MeshFilter filter;
        // The filter is cleared only if it still holds this mesh, so a mesh set elsewhere is left
        // alone.
        if (TryGetComponent(out filter) && filter.sharedMesh == mesh)
        {
            filter.sharedMesh = null;
        }
        if (Application.isPlaying)
        {
            Destroy(mesh);
        }
        else
        {
            // Destroy isn't allowed outside play mode, so editing uses DestroyImmediate.
            DestroyImmediate(mesh);
        }
        mesh = null;
    }

    // the ripple only needs redoing while something's drawing the surface,
    // so a hidden one costs nothing while playing
    private void LateUpdate()
    {
        if (Application.isPlaying && !meshRenderer.isVisible)
        {
            return;
        }
        Rebuild();
    }

    private void Rebuild()
    {
        if (mesh == null)
        {
            return;
        }

        vertices.Clear();
        colors.Clear();
        triangles.Clear();

        // vertex colours have no linear/gamma distinction of their own, so the
        // colours are converted here rather than being handed over as-is
        // otherwise the whole of it comes out lighter under linear lighting
        // than the colours it was written in actually say
        Color body = bodyColor;
        Color surface = surfaceColor;
        if (QualitySettings.activeColorSpace == ColorSpace.Linear)
        {
            body = bodyColor.linear;
            surface = surfaceColor.linear;
        }

        // Time is held at 0 outside play mode, so the surface stands still in the editor.
        float time = Application.isPlaying ? Time.time : 0f;
        // There are at least 2 columns. For example, a 3 m width gives 25 columns and 24 spans.
        int columns = Mathf.Max(2, Mathf.CeilToInt(width * ColumnsPerMetre) + 1);
        for (int i = 0; i < columns; i++)
        {
            float t = (float)i / (columns - 1);
            AddColumn(t, time, body, surface);
            if (i > 0)
            {
                // Each column adds its bottom, under-surface and surface points. prev is the last
                // column's bottom and prev + 3 this column's. The first quad is the body and the
                // second is the pale band.
                int prev = vertices.Count - 6;
                AddQuad(prev, prev + 1, prev + 3, prev + 4);
                AddQuad(prev + 1, prev + 2, prev + 4, prev + 5);
            }
        }

        mesh.Clear();
        mesh.SetVertices(vertices);
        mesh.SetColors(colors);
        mesh.SetTriangles(triangles, 0);
        mesh.RecalculateBounds();

        meshRenderer.sortingOrder = sortingOrder;
    }

    /// Three points down each column: the bottom, drawn in by the inset;
    /// a point just under the surface, still body colour; and the surface
    /// itself, pale. The surface rides up and down with the ripple and
    /// falls away towards tapered ends, and the pale band never reaches
    /// below the bottom
    private void AddColumn(float t, float time, Color body, Color surface)
    {
        float x = t * width;
        // The ripple is scaled down with the taper too, so the ends reach 0 instead of bobbing.
        float surfaceY = (depth + Ripple(x, time)) * Fullness(x);
        // The band's lower edge never goes below y = 0.
        float thickness = Mathf.Min(surfaceThickness, surfaceY);
        // The bottom runs from bottomInset.x to width minus bottomInset.y, while the top spans 0
        // to width.
        float bottomX = Mathf.Lerp(bottomInset.x, width - bottomInset.y, t);

        vertices.Add(new Vector3(bottomX, 0f, 0f));
        vertices.Add(new Vector3(x, surfaceY - thickness, 0f));
        vertices.Add(new Vector3(x, surfaceY, 0f));
        colors.Add(body);
        colors.Add(body);
        colors.Add(surface);
    }

    /// Two sine waves on slightly different wavelengths and speeds, so the
    /// shape doesn't read as a simple repeating wall of water
    private float Ripple(float x, float time)
    {
        float a = Mathf.Sin((x - waveSpeed * time) * 2f * Mathf.PI / waveLength);
        // The second wave is 0.43 times as long and travels the other way at 0.6 of the speed. The
        // weights 0.7 and 0.3 sum to 1, so the surface stays within waveHeight.
        float b = Mathf.Sin((x + 0.6f * waveSpeed * time) * 2f * Mathf.PI / (waveLength * 0.43f));
        return waveHeight * (0.7f * a + 0.3f * b);
    }

    /// 1 away from the ends, easing smoothly down to 0 across each taper
    private float Fullness(float x)
    {
        float full = 1f;
        if (endTaper.x > 0f)
        {
            full = Mathf.Min(full, Mathf.Clamp01(x / endTaper.x));
        }
        if (endTaper.y > 0f)
        {
            full = Mathf.Min(full, Mathf.Clamp01((width - x) / endTaper.y));
        }
        // This is smoothstep. For example, 0.5 stays 0.5 and 0.25 becomes about 0.16, and the
        // slope is zero at both ends of the taper.
        return full * full * (3f - 2f * full);
    }

    private void AddQuad(int bottomLeft, int topLeft, int bottomRight, int topRight)
    {
        // Both triangles are wound the same way, bottom-left, top-left, bottom-right first.
        triangles.Add(bottomLeft);
        triangles.Add(topLeft);
        triangles.Add(bottomRight);

        triangles.Add(topLeft);
        triangles.Add(topRight);
        triangles.Add(bottomRight);
    }
}
