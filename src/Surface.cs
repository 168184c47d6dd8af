/*
 * Builds what Rig draws: a palette texture with one texel per distinct part color, one material
 * that samples it, and one mesh per bone from the parts assigned to that bone. Meshes go into
 * Shapes, keyed by bone name; bones with no parts get no entry. Every triangle has its own
 * vertices, so normals can vary from faceted to smooth per part.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace TojiMod
{
  // One mesh per joint with unshared vertices, colored by lookup into a one-row palette texture.
  internal static class Surface
  {
    internal static readonly Dictionary<string, Mesh> Shapes = new Dictionary<string, Mesh>();
    internal static Material Material;

    internal static void Build(Figure figure)
    {
      List<string> colors = new List<string>();
      foreach (Part part in figure.meshes)
        if (!colors.Contains(part.color)) colors.Add(part.color);
      Texture2D palette = new Texture2D(colors.Count, 1, TextureFormat.RGBA32, false);
      // Point filtering and clamping keep each UV on a single texel.
      palette.filterMode = FilterMode.Point;
      palette.wrapMode = TextureWrapMode.Clamp;
      for (int i = 0; i < colors.Count; i++)
      {
        ColorUtility.TryParseHtmlString(colors[i], out Color color);
        palette.SetPixel(i, 0, color);
      }
      palette.Apply();
      Material = new Material(Plugin.SurfaceShader);
      Material.mainTexture = palette;
      Material.SetColor("_Color", Color.white);
      Material.SetFloat("_SpecularStrength", 0.12f);
      Material.SetFloat("_Smoothness", 0.1f);
      Material.SetTexture("_EmTex", palette);
      Material.SetColor("_EmColor", Color.white);
      Material.SetFloat("_EmPower", 0.07f);
      foreach (Joint bone in figure.bones)
      {
        List<Vector3> verts = new List<Vector3>();
        List<Vector2> uvs = new List<Vector2>();
        List<int> triangles = new List<int>();
        List<Vector3> normals = new List<Vector3>();
        foreach (Part part in figure.meshes)
        {
          if (part.bone != bone.name) continue;
          // Points the UV at its texel center: with 4 colors, index 2 gives 2.5/4 = 0.625.
          float ramp = (colors.IndexOf(part.color) + 0.5f) / colors.Count;
          int count = part.v.Length / 3;
          Vector3[] points = new Vector3[count], corner = new Vector3[count];
          for (int i = 0; i < count; i++)
            points[i] = new Vector3(part.v[3 * i], part.v[3 * i + 1], part.v[3 * i + 2]);
          // A blend of 0 gives flat face normals; higher values mix in the averaged corner normal
          // for the listed colors.
          float blend = part.bone == "head" && part.color == "#daa383" ? 0.84f :
            part.color == "#e2dfd0" ? 0.46f : part.color == "#24262e" ? 0.52f : 0;
          for (int i = 0; i < part.t.Length; i += 3)
          {
            int a0 = part.t[i], a1 = part.t[i + 1], a2 = part.t[i + 2];
            Vector3 normal = Vector3.Cross(points[a1] - points[a0], points[a2] - points[a0]).normalized;
            // Corner normals add up unit face normals, so each adjacent face counts equally.
            corner[a0] += normal;
            corner[a1] += normal;
            corner[a2] += normal;
          }
          for (int i = 0; i < part.t.Length; i += 3)
          {
            int a0 = part.t[i], a1 = part.t[i + 1], a2 = part.t[i + 2];
            Vector3 normal = Vector3.Cross(points[a1] - points[a0], points[a2] - points[a0]).normalized;
            // Each triangle gets three new vertices, so triangles share no vertices and hold their
            // own normals.
            for (int a = i; a < i + 3; a++)
            {
              int point = part.t[a];
              triangles.Add(verts.Count);
              verts.Add(points[point]);
              uvs.Add(new Vector2(ramp, 0.5f));
              normals.Add(Vector3.Lerp(normal, corner[point].normalized, blend).normalized);
            }
          }
        }
        // Bones with no parts get no mesh, and Rig adds no renderer for them.
        if (verts.Count == 0) continue;
        Mesh mesh = new Mesh();
        mesh.name = "Toji " + bone.name;
        mesh.SetVertices(verts);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(triangles, 0);
        mesh.SetNormals(normals);
        mesh.RecalculateBounds();
        Shapes.Add(bone.name, mesh);
      }
    }
  }
}
