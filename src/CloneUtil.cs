/*
 * Finds the matching part inside a cloned object by its child-index route, and makes recoloured
 * material copies with a fixed list of extra team colours.
 */
using UnityEngine;

namespace BigLobby;

/// <summary>
/// Helpers for copying existing scene objects and materials.
/// </summary>
internal static class CloneUtil
{
    /// <summary>
    /// The object beside the same part of a copy of something. Cloning keeps child order, so it can be found
    /// by walking the same route down.
    /// </summary>
    internal static Transform FindSame(Transform original, Transform originalRoot, Transform cloneRoot)
    {
        var route = new System.Collections.Generic.List<int>();
        // Builds the path of sibling indices from the root down to the original; original must be
        // originalRoot or lie beneath it.
        for (var t = original; t != originalRoot; t = t.parent)
            route.Insert(0, t.GetSiblingIndex());

        var result = cloneRoot;
        // A route of [2, 0] takes the root's third child, then that child's first child.
        foreach (int step in route)
            result = result.GetChild(step);
        return result;
    }

    /// <summary>
    /// A copy of a material with its colour changed, since each new team needs its own.
    /// </summary>
    internal static Material Recolor(Material source, Color c)
    {
        // The copy leaves the source material unchanged, and only colour properties the shader has
        // are set.
        var mat = new Material(source);
        if (mat.HasProperty("_Color"))
            mat.SetColor("_Color", c);
        if (mat.HasProperty("_BaseColor"))
            mat.SetColor("_BaseColor", c);
        if (mat.HasProperty("_EmissionColor"))
            mat.SetColor("_EmissionColor", c);
        return mat;
    }

    /// <summary>
    /// Colours for the extra teams.
    /// </summary>
    internal static readonly Color[] ExtraColors = new[]
    {
        new Color(0.7f, 0.35f, 1f),  // violet
        new Color(0.2f, 0.9f, 0.9f), // cyan
        new Color(1f, 0.45f, 0.75f), // pink
        new Color(1f, 1f, 1f),       // white
        new Color(0.55f, 1f, 0.3f),  // lime
        new Color(1f, 0.6f, 0.2f),   // orange
        new Color(0.45f, 0.55f, 1f), // blue
        new Color(0.8f, 0.7f, 0.45f) // sand
    };
}
