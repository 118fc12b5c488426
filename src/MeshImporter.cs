/*
 * Turns raw OBJ or ASCII PLY bytes into a Unity Mesh with computed normals, tangents and a
 * constant second UV channel. ImportFile picks the parser by the path's extension. The parser
 * fills one shared ObjImporterResult whose lists are reused across calls under a lock. ImportFile
 * then computes normals and tangents and copies everything into a new mesh. Both parsers unroll
 * faces so that each triangle corner gets its own vertex copy and the triangle list is simply 0,
 * 1, 2 and so on, so no vertex is shared between faces and the normals come out flat per face.
 * MeshSettings carries the path, the PLY color swaps and the UV2 value, and defines equality and
 * hashing over them.
 */
using Welremex;
using Welremex.JSON;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static class MeshImporter
{
  /// <summary>
  /// Shared scratch result, also used as the lock object in ImportFile; its lists are created on
  /// first use and cleared, not reallocated, on each later call.
  /// </summary>
  private static MeshImporter.ObjImporterResult ImportResultsCache = new MeshImporter.ObjImporterResult();
  /// <summary>
  /// Used with RemoveEmptyEntries, so runs of spaces between PLY columns don't produce empty
  /// entries.
  /// </summary>
  private static char[] SPLIT_CHARS = new char[1]{ ' ' };

  public static Mesh ImportFile(MeshImporter.MeshSettings settings, byte[] data)
  {
    // Every call works on the same static lists, so the lock serializes imports from different
    // threads, and the lists hold one call's data only until the next call clears them.
    lock (MeshImporter.ImportResultsCache)
    {
      if (MeshImporter.ImportResultsCache.verts == null)
      {
        MeshImporter.ImportResultsCache.verts = new List<Vector3>();
        MeshImporter.ImportResultsCache.triangles = new List<int>();
        MeshImporter.ImportResultsCache.uv = new List<Vector2>();
        MeshImporter.ImportResultsCache.colors = new List<Color32>();
        MeshImporter.ImportResultsCache.vertUVTriIndex = new List<Welremex.Vector2Int>();
      }
      else
      {
        MeshImporter.ImportResultsCache.verts.Clear();
        MeshImporter.ImportResultsCache.triangles.Clear();
        MeshImporter.ImportResultsCache.uv.Clear();
        MeshImporter.ImportResultsCache.colors.Clear();
        MeshImporter.ImportResultsCache.vertUVTriIndex.Clear();
      }
      try
      {
        // EndsWith is case-sensitive here, so a path ending in ".OBJ" falls through to the warning
        // and returns null.
        if (settings.MeshPath.EndsWith(".obj"))
          MeshImporter.ImportObj(data, MeshImporter.ImportResultsCache);
        else if (settings.MeshPath.EndsWith(".ply"))
        {
          MeshImporter.ImportPly(data, MeshImporter.ImportResultsCache, settings.ColorReplacements);
        }
        else
        {
          Log.WriteWarning("Unexpected mesh path filetype: " + settings.MeshPath);
          return null;
        }
      }
      catch (Exception ex)
      {
        Log.WriteException("Exception loading mesh " + settings.MeshPath + ":", ex);
        return null;
      }
      Mesh mesh = new Mesh();
      List<Vector3> normals = null;
      List<Vector4> tangents = null;
      // The uv overload derives tangents from texture coordinates and needs one uv per vertex,
      // which both parsers leave once faces are unrolled.
      if (MeshImporter.ImportResultsCache.uv.Count > 0)
        MeshImporter.CalculateNormalsAndTangents(MeshImporter.ImportResultsCache.verts, MeshImporter.ImportResultsCache.triangles, MeshImporter.ImportResultsCache.uv, ref normals, ref tangents);
      else
        MeshImporter.CalculateNormalsAndTangents(MeshImporter.ImportResultsCache.verts, MeshImporter.ImportResultsCache.triangles, ref normals, ref tangents);
      // Counted after unrolling, so this is three vertices per triangle: 21,667 triangles give
      // 65,001 vertices and are rejected.
      if (MeshImporter.ImportResultsCache.verts.Count > 65000)
      {
        Log.WriteError<string, int>("Mesh {0} contains {1} vertices (max 65000 allowed)", settings.MeshPath, MeshImporter.ImportResultsCache.verts.Count);
        return null;
      }
      mesh.SetVertices(MeshImporter.ImportResultsCache.verts);
      mesh.SetTriangles(MeshImporter.ImportResultsCache.triangles, 0);
      if (MeshImporter.ImportResultsCache.uv.Count > 0)
        mesh.SetUVs(0, MeshImporter.ImportResultsCache.uv);
      if (MeshImporter.ImportResultsCache.colors.Count > 0)
        mesh.SetColors(MeshImporter.ImportResultsCache.colors);
      mesh.SetNormals(normals);
      mesh.SetTangents(tangents);
      // Channel 1 carries the same settings.UV2 on every vertex, so it acts as one value for the
      // whole mesh.
      List<Vector2> uv2s = new List<Vector2>(MeshImporter.ImportResultsCache.verts.Count);
      for (int index = 0; index < MeshImporter.ImportResultsCache.verts.Count; ++index)
        uv2s.Add(settings.UV2);
      mesh.SetUVs(1, uv2s);
      // Passing true frees the CPU-side copy, so the returned mesh can no longer be read or edited
      // from script.
      mesh.UploadMeshData(true);
      return mesh;
    }
  }

  /// <summary>
  /// Reads a header giving the vertex and face counts and whether s/t and red columns exist. It
  /// then reads one row per vertex and one row per face, each face row being a corner count
  /// followed by vertex indices.
  /// </summary>
  private static void ImportPly(
    byte[] data,
    MeshImporter.ObjImporterResult result,
    (Color32, Color32)[] colorMappings)
  {
    using (MemoryStream input = new MemoryStream(data))
    {
      using (StreamReader streamReader = new StreamReader(input))
      {
        // A bad first line or a non-ascii format only logs and returns with the lists empty, so
        // ImportFile goes on to build a mesh with no vertices.
        if (streamReader.ReadLine() != "ply")
        {
          Log.WriteError("Ply file format incorrect");
        }
        else
        {
          if (!streamReader.ReadLine().StartsWith("format ascii"))
          {
            Log.WriteError("Currently only supports ascii ply");
          }
          else
          {
            int faceCount = 0;
            int vertexCount = 0;
            bool hasUV = false;
            bool hasColor = false;
            string line;
            // Runs until end_header; if the stream ends first, ReadLine returns null and the next
            // StartsWith throws, which ImportFile catches.
            while (true)
            {
              line = streamReader.ReadLine();
              if (line.StartsWith("element vertex "))
                vertexCount = int.Parse(line.Remove(0, "element vertex ".Length));
              else if (line.StartsWith("element face "))
                faceCount = int.Parse(line.Remove(0, "element face ".Length));
              else if (line == "end_header")
                break;
              else if (line.Contains("float s"))
                hasUV = true;
              else if (line.Contains("uchar red"))
                hasColor = true;
            }
            // Returning here leaves the lists empty as well, even when vertices were declared.
            if (vertexCount == 0 || faceCount == 0)
            {
              Log.WriteError("Unsupported ply format (no verts or tris)");
              return;
            }
            for (int vertexIndex = 0; vertexIndex < vertexCount; ++vertexIndex)
            {
              string[] parts = streamReader.ReadLine().Split(MeshImporter.SPLIT_CHARS, StringSplitOptions.RemoveEmptyEntries);
              int column = 0;
              // Columns are read by position, so rows must start with x, y and z, then s and t
              // when present, then red, green and blue; any further columns are ignored, and alpha
              // is forced to 255 before the color is made linear.
              result.verts.Add(new Vector3(MeshImporter.ParseFloat(parts[column++]), MeshImporter.ParseFloat(parts[column++]), MeshImporter.ParseFloat(parts[column++])));
              if (hasUV)
                result.uv.Add(new Vector2(MeshImporter.ParseFloat(parts[column++]), MeshImporter.ParseFloat(parts[column++])));
              if (hasColor)
                result.colors.Add(new Color32(MeshImporter.ParseByte(parts[column++]), MeshImporter.ParseByte(parts[column++]), MeshImporter.ParseByte(parts[column++]), byte.MaxValue).Linear());
            }
            // Mappings run in array order over every color and compare only red, green and blue,
            // so a later mapping can rewrite an earlier target: with A→B then B→C, a vertex that
            // was A ends up C.
            if (hasColor && colorMappings != null)
            {
              foreach ((Color32 sourceColor, Color32 targetColor) in colorMappings)
              {
                for (int index = 0; index < result.colors.Count; ++index)
                {
                  if (result.colors[index].r == sourceColor.r && result.colors[index].g == sourceColor.g && result.colors[index].b == sourceColor.b)
                    result.colors[index] = targetColor;
                }
              }
            }
            // Unrolled copies are appended after the file's own vertices and those originals are
            // cut off at the end, so these counts mark where the originals stop.
            int originalVertCount = result.verts.Count;
            int originalUVCount = result.uv.Count;
            int originalColorCount = result.colors.Count;
            // Copies one original vertex, with its uv and color, to the end and records it as the
            // next corner. Its triangle index is triangles.Count, which becomes the copy's
            // position once the originals are removed, because every list started empty.
            Action<int> addVert = index =>
            {
              result.triangles.Add(result.triangles.Count);
              result.verts.Add(result.verts[index]);
              if (hasUV)
                result.uv.Add(result.uv[index]);
              if (hasColor)
                result.colors.Add(result.colors[index]);
            };
            bool loggedUnsupportedSize = false;
            for (int index = 0; index < faceCount; ++index)
            {
              string[] parts = streamReader.ReadLine().Split(MeshImporter.SPLIT_CHARS, StringSplitOptions.RemoveEmptyEntries);
              int cornerCount = MeshImporter.ParseInt(parts[0]);
              // Corner columns missing from a short row default to index 0.
              int corner0 = parts.Length <= 1 ? 0 : MeshImporter.ParseInt(parts[1]);
              int corner1 = parts.Length <= 2 ? 0 : MeshImporter.ParseInt(parts[2]);
              int corner2 = parts.Length <= 3 ? 0 : MeshImporter.ParseInt(parts[3]);
              int corner3 = parts.Length <= 4 ? 0 : MeshImporter.ParseInt(parts[4]);
              switch (cornerCount)
              {
                case 3:
                  addVert(corner0);
                  addVert(corner1);
                  addVert(corner2);
                  continue;
                // Splits along the shorter diagonal: if corner0 to corner2 is longer, the
                // triangles are (0,1,3) and (1,2,3), sharing edge 1–3; otherwise they are (0,1,2)
                // and (0,2,3), sharing edge 0–2. For a rectangle both diagonals are equal, so the
                // split is along 0–2.
                case 4:
                  addVert(corner0);
                  addVert(corner1);
                  float diagonal02SqrLength = Vector3.SqrMagnitude(result.verts[corner0] - result.verts[corner2]);
                  float diagonal13SqrLength = Vector3.SqrMagnitude(result.verts[corner1] - result.verts[corner3]);
                  if (diagonal02SqrLength > diagonal13SqrLength)
                  {
                    addVert(corner3);
                    addVert(corner1);
                  }
                  else
                  {
                    addVert(corner2);
                    addVert(corner0);
                  }
                  addVert(corner2);
                  addVert(corner3);
                  continue;
                // Faces of any other size add nothing, and the error is logged only once per file.
                default:
                  if (!loggedUnsupportedSize)
                  {
                    loggedUnsupportedSize = true;
                    Log.WriteError(string.Format("Unsupported polygon size, {0} vertices in 1 face (must be triangles or quads)", cornerCount));
                  }
                  continue;
              }
            }
            // Dropping the originals leaves only the unrolled copies: 4 vertices and 2 triangles
            // grow the list to 10, of which 6 remain, indexed 0 to 5 by the triangle list.
            result.verts.RemoveRange(0, originalVertCount);
            result.uv.RemoveRange(0, originalUVCount);
            result.colors.RemoveRange(0, originalColorCount);
          }
        }
      }
    }
  }

  /// <summary>
  /// Reads positions (v), texture coordinates (vt) and faces (f) given as v/vt index pairs. All
  /// other lines, normals included, are skipped, and normals are recomputed later. Faces are stored
  /// as index pairs while reading and resolved only after the whole file is read, so a face may
  /// refer to vertices listed after it.
  /// </summary>
  private static void ImportObj(byte[] data, MeshImporter.ObjImporterResult results)
  {
    using (MemoryStream input = new MemoryStream(data))
    {
      using (StreamReader streamReader = new StreamReader(input))
      {
        string line = streamReader.ReadLine();
        char[] separators = new char[1]{ ' ' };
        while (line != null)
        {
          if (line.StartsWith("f ") || line.StartsWith("v ") || line.StartsWith("vt "))
          {
            // The limit of 4 keeps a fourth face corner and anything after it inside parts[3],
            // so faces must be triangles written as v/vt.
            string[] parts = line.Trim().Split(separators, 4);
            switch (parts[0])
            {
              case "f":
                string[] corner0 = parts[1].Split('/');
                results.vertUVTriIndex.Add(new Welremex.Vector2Int(MeshImporter.ParseInt(corner0[0]), MeshImporter.ParseInt(corner0[1])));
                string[] corner1 = parts[2].Split('/');
                results.vertUVTriIndex.Add(new Welremex.Vector2Int(MeshImporter.ParseInt(corner1[0]), MeshImporter.ParseInt(corner1[1])));
                string[] corner2 = parts[3].Split('/');
                results.vertUVTriIndex.Add(new Welremex.Vector2Int(MeshImporter.ParseInt(corner2[0]), MeshImporter.ParseInt(corner2[1])));
                break;
              case "v":
                results.verts.Add(new Vector3(MeshImporter.ParseFloat(parts[1]), MeshImporter.ParseFloat(parts[2]), MeshImporter.ParseFloat(parts[3])));
                break;
              case "vt":
                results.uv.Add(new Vector2(MeshImporter.ParseFloat(parts[1]), MeshImporter.ParseFloat(parts[2])));
                break;
            }
          }
          line = streamReader.ReadLine();
        }
      }
    }
    int originalVertCount = results.verts.Count;
    int originalUVCount = results.uv.Count;
    int cornerIndex = 0;
    // OBJ indices count from 1, hence the -1. Each corner appends its position and uv, and the
    // originals are then removed as in ImportPly, so the k-th face corner in the file ends up at
    // index k.
    foreach (Welremex.Vector2Int vertUVIndex in results.vertUVTriIndex)
    {
      results.verts.Add(results.verts[vertUVIndex.x - 1]);
      results.uv.Add(results.uv[vertUVIndex.y - 1]);
      results.triangles.Add(cornerIndex++);
    }
    results.verts.RemoveRange(0, originalVertCount);
    results.uv.RemoveRange(0, originalUVCount);
  }

  /// <summary>
  /// All three parsers use the invariant culture, so "0.5" reads as one half whatever the system
  /// locale; they throw on bad text, which ImportFile catches.
  /// </summary>
  private static byte ParseByte(string text) => byte.Parse(text, CultureInfo.InvariantCulture);

  private static int ParseInt(string text) => int.Parse(text, CultureInfo.InvariantCulture);

  private static float ParseFloat(string text) => float.Parse(text, CultureInfo.InvariantCulture);

  /// <summary>
  /// Sums each triangle's unnormalized face normal into its three vertices and then normalizes the
  /// sums, so larger triangles weigh more. Each tangent is just some unit vector perpendicular to
  /// the normal. triangles must hold a multiple of three valid indices into verts.
  /// </summary>
  public static void CalculateNormalsAndTangents(
    List<Vector3> verts,
    List<int> triangles,
    ref List<Vector3> normals,
    ref List<Vector4> tangents)
  {
    normals = new List<Vector3>(verts.Count);
    // The loop below indexes normals by vertex, so the list must already hold verts.Count zeroed
    // entries.
    Extensions.FillWithDefault<Vector3>(normals, verts.Count);
    tangents = new List<Vector4>(verts.Count);
    int index = 0;
    for (int count = triangles.Count; index < count; index += 3)
    {
      int corner1 = triangles[index];
      int corner2 = triangles[index + 1];
      int corner3 = triangles[index + 2];
      Vector3 vert1 = verts[corner1];
      Vector3 vert2 = verts[corner2];
      Vector3 vert3 = verts[corner3];
      // This is the cross product (vert2 − vert1) × (vert3 − vert1), left unnormalized: its length
      // is twice the triangle's area and its direction follows the corner order by the right-hand
      // rule. For corners (0,0,0), (1,0,0) and (0,1,0) it is (0,0,1).
      Vector3 faceNormal = new Vector3()
      {
        x = vert1.y * (vert2.z - vert3.z) - vert2.y * (vert1.z - vert3.z) + vert3.y * (vert1.z - vert2.z),
        y = vert1.x * (vert3.z - vert2.z) + vert2.x * (vert1.z - vert3.z) + vert3.x * (vert2.z - vert1.z),
        z = vert1.x * (vert2.y - vert3.y) - vert2.x * (vert1.y - vert3.y) + vert3.x * (vert1.y - vert2.y)
      };
      Vector3 normal1 = normals[corner1];
      normals[corner1] = new Vector3()
      {
        x = normal1.x + faceNormal.x,
        y = normal1.y + faceNormal.y,
        z = normal1.z + faceNormal.z
      };
      Vector3 normal2 = normals[corner2];
      normals[corner2] = new Vector3()
      {
        x = normal2.x + faceNormal.x,
        y = normal2.y + faceNormal.y,
        z = normal2.z + faceNormal.z
      };
      Vector3 normal3 = normals[corner3];
      normals[corner3] = new Vector3()
      {
        x = normal3.x + faceNormal.x,
        y = normal3.y + faceNormal.y,
        z = normal3.z + faceNormal.z
      };
    }
    int vertIndex = 0;
    for (int count = normals.Count; vertIndex < count; ++vertIndex)
    {
      Vector3 normal = normals[vertIndex];
      Vector3 tangent = Vector3.zero;
      // OrthoNormalize normalizes the normal and builds some perpendicular unit tangent when the
      // given tangent is zero.
      Vector3.OrthoNormalize(ref normal, ref tangent);
      normals[vertIndex] = normal;
      // The Vector3 tangent widens to a Vector4 with w = 0, so this overload gives no handedness
      // sign.
      tangents.Add(tangent);
    }
  }

  /// <summary>
  /// Builds the same area-weighted normals, plus per-vertex tangents derived from how u and v
  /// change across each triangle. uv needs an entry for every index in triangles.
  /// </summary>
  public static void CalculateNormalsAndTangents(
    List<Vector3> verts,
    List<int> triangles,
    List<Vector2> uv,
    ref List<Vector3> normals,
    ref List<Vector4> tangents)
  {
    normals = new List<Vector3>(verts.Count);
    Extensions.FillWithDefault<Vector3>(normals, verts.Count);
    tangents = new List<Vector4>(verts.Count);
    // Per-vertex sums of the direction in which u increases (sdir) and in which v increases (tdir)
    // over the triangles that use the vertex.
    Vector3[] sdirSums = new Vector3[verts.Count];
    Vector3[] tdirSums = new Vector3[verts.Count];
    int index = 0;
    for (int count = triangles.Count; index < count; index += 3)
    {
      int corner1 = triangles[index];
      int corner2 = triangles[index + 1];
      int corner3 = triangles[index + 2];
      Vector3 vert1 = verts[corner1];
      Vector3 vert2 = verts[corner2];
      Vector3 vert3 = verts[corner3];
      Vector2 uv1 = uv[corner1];
      Vector2 uv2 = uv[corner2];
      Vector2 uv3 = uv[corner3];
      Vector3 faceNormal = new Vector3()
      {
        x = vert1.y * (vert2.z - vert3.z) - vert2.y * (vert1.z - vert3.z) + vert3.y * (vert1.z - vert2.z),
        y = vert1.x * (vert3.z - vert2.z) + vert2.x * (vert1.z - vert3.z) + vert3.x * (vert2.z - vert1.z),
        z = vert1.x * (vert2.y - vert3.y) - vert2.x * (vert1.y - vert3.y) + vert3.x * (vert1.y - vert2.y)
      };
      Vector3 normal1 = normals[corner1];
      normals[corner1] = new Vector3()
      {
        x = normal1.x + faceNormal.x,
        y = normal1.y + faceNormal.y,
        z = normal1.z + faceNormal.z
      };
      Vector3 normal2 = normals[corner2];
      normals[corner2] = new Vector3()
      {
        x = normal2.x + faceNormal.x,
        y = normal2.y + faceNormal.y,
        z = normal2.z + faceNormal.z
      };
      Vector3 normal3 = normals[corner3];
      normals[corner3] = new Vector3()
      {
        x = normal3.x + faceNormal.x,
        y = normal3.y + faceNormal.y,
        z = normal3.z + faceNormal.z
      };
      float edge1X = vert2.x - vert1.x;
      float edge1Y = vert2.y - vert1.y;
      float edge1Z = vert2.z - vert1.z;
      float edge2X = vert3.x - vert1.x;
      float edge2Y = vert3.y - vert1.y;
      float edge2Z = vert3.z - vert1.z;
      float deltaU1 = uv2.x - uv1.x;
      float deltaV1 = uv2.y - uv1.y;
      float deltaU2 = uv3.x - uv1.x;
      float deltaV2 = uv3.y - uv1.y;
      // Solves edge1 = ΔU1·S + ΔV1·T and edge2 = ΔU2·S + ΔV2·T for S and T. The determinant is
      // zero when the triangle's three UVs are collinear or coincide.
      float uvDeterminant = deltaU1 * deltaV2 - deltaU2 * deltaV1;
      // A zero determinant takes 1E+10 in place of an infinite inverse; if all uv deltas are zero,
      // the directions come out zero and add nothing.
      float inverseDeterminant = uvDeterminant == 0f ? 1E+10f : 1f / uvDeterminant;
      Vector3 direction = new Vector3()
      {
        x = (deltaV2 * edge1X - deltaV1 * edge2X) * inverseDeterminant,
        y = (deltaV2 * edge1Y - deltaV1 * edge2Y) * inverseDeterminant,
        z = (deltaV2 * edge1Z - deltaV1 * edge2Z) * inverseDeterminant
      };
      Vector3 sdirSum1 = sdirSums[corner1];
      sdirSums[corner1] = new Vector3()
      {
        x = sdirSum1.x + direction.x,
        y = sdirSum1.y + direction.y,
        z = sdirSum1.z + direction.z
      };
      Vector3 sdirSum2 = sdirSums[corner2];
      sdirSums[corner2] = new Vector3()
      {
        x = sdirSum2.x + direction.x,
        y = sdirSum2.y + direction.y,
        z = sdirSum2.z + direction.z
      };
      Vector3 sdirSum3 = sdirSums[corner3];
      sdirSums[corner3] = new Vector3()
      {
        x = sdirSum3.x + direction.x,
        y = sdirSum3.y + direction.y,
        z = sdirSum3.z + direction.z
      };
      direction = new Vector3()
      {
        x = (deltaU1 * edge2X - deltaU2 * edge1X) * inverseDeterminant,
        y = (deltaU1 * edge2Y - deltaU2 * edge1Y) * inverseDeterminant,
        z = (deltaU1 * edge2Z - deltaU2 * edge1Z) * inverseDeterminant
      };
      Vector3 tdirSum1 = tdirSums[corner1];
      tdirSums[corner1] = new Vector3()
      {
        x = tdirSum1.x + direction.x,
        y = tdirSum1.y + direction.y,
        z = tdirSum1.z + direction.z
      };
      Vector3 tdirSum2 = tdirSums[corner2];
      tdirSums[corner2] = new Vector3()
      {
        x = tdirSum2.x + direction.x,
        y = tdirSum2.y + direction.y,
        z = tdirSum2.z + direction.z
      };
      Vector3 tdirSum3 = tdirSums[corner3];
      tdirSums[corner3] = new Vector3()
      {
        x = tdirSum3.x + direction.x,
        y = tdirSum3.y + direction.y,
        z = tdirSum3.z + direction.z
      };
    }
    int vertIndex = 0;
    for (int count = normals.Count; vertIndex < count; ++vertIndex)
    {
      Vector3 normal = normals[vertIndex];
      // OrthoNormalize makes the summed sdir unit length and perpendicular to the normalized
      // normal.
      Vector3 tangent = sdirSums[vertIndex];
      Vector3 tdir = tdirSums[vertIndex];
      Vector3.OrthoNormalize(ref normal, ref tangent);
      normals[vertIndex] = normal;
      // This is normal × tangent, the bitangent implied by the normal and tangent.
      Vector3 bitangent = new Vector3()
      {
        x = normal.y * tangent.z - normal.z * tangent.y,
        y = normal.z * tangent.x - normal.x * tangent.z,
        z = normal.x * tangent.y - normal.y * tangent.x
      };
      // w is the handedness: +1 when normal × tangent points the same way as the summed v
      // direction, −1 when it points against it, as with mirrored UVs.
      tangents.Add(new Vector4()
      {
        x = tangent.x,
        y = tangent.y,
        z = tangent.z,
        w = bitangent.x * tdir.x + bitangent.y * tdir.y + bitangent.z * tdir.z < 0f ? -1f : 1f
      });
    }
  }

  /// <summary>
  /// Describes how one mesh is imported: the source path, the ordered PLY color replacements and
  /// the constant UV2 value. Equality compares all three, and equal settings produce equal hashes.
  /// </summary>
  public struct MeshSettings : IEquatable<MeshImporter.MeshSettings>
  {
    public string MeshPath;
    public (Color32, Color32)[] ColorReplacements;
    public Vector2 UV2;

    /// <summary>
    /// Takes the path from the item type's mesh. UV2 comes from the compressed UVs of its SideXPlus
    /// texture, falling back to SideAll and then to the name "error".
    /// </summary>
    public MeshSettings(ItemTypes.ItemType type, JSONNode colors) : this(type.Mesh.MeshPath, colors, Rendering.CompressUV(TerrainMaterial.GetUVs(type.SideXPlus ?? type.SideAll ?? "error")))
    {
    }

    /// <summary>
    /// Reads replacements from the "colors" entry of the type's custom data, passing null when
    /// there is no custom data node.
    /// </summary>
    public MeshSettings(ItemTypes.ItemType type) : this(type, type.CustomDataNode?.GetAsOrDefault<JSONNode>("colors", null))
    {
    }

    public MeshSettings(string path, JSONNode colorReplacementsNode, Vector2 uv2)
    {
      this.MeshPath = path;
      this.UV2 = uv2;
      // Each array entry is one string whose characters 0–6 give the source color and 9–15 the
      // target, so an entry shorter than 16 characters throws from Substring.
      if (colorReplacementsNode != null)
        this.ColorReplacements = colorReplacementsNode.LoopArray().Select<JSONNode, (Color32, Color32)>(node =>
        {
          string entry = node.GetAs<string>();
          Welremex.Math.TryParseColor(entry.Substring(0, 7), out Color32 sourceColor);
          Welremex.Math.TryParseColor(entry.Substring(9, 7), out Color32 targetColor);
          // Both are turned linear, as the PLY colors they are matched against and replace.
          sourceColor = ((Color) sourceColor).linear;
          targetColor = ((Color) targetColor).linear;
          return (sourceColor, targetColor);
        }).ToArray<(Color32, Color32)>();
      else
        this.ColorReplacements = null;
    }

    /// <summary>
    /// The path is compared ordinally and UV2 with Vector2's == operator. Replacements must match
    /// in the same order, alpha included, and a null array equals only another null.
    /// </summary>
    public bool Equals(MeshImporter.MeshSettings other)
    {
      if (!string.Equals(this.MeshPath, other.MeshPath, StringComparison.Ordinal) || this.UV2 != other.UV2)
        return false;
      if (this.ColorReplacements == null)
        return other.ColorReplacements == null;
      if (other.ColorReplacements == null || this.ColorReplacements.Length != other.ColorReplacements.Length)
        return false;
      for (int index = 0; index < this.ColorReplacements.Length; ++index)
      {
        ValueTuple<Color32, Color32> ownReplacement = this.ColorReplacements[index];
        ValueTuple<Color32, Color32> otherReplacement = other.ColorReplacements[index];
        if (ownReplacement.Item1.a != otherReplacement.Item1.a || ownReplacement.Item1.r != otherReplacement.Item1.r || ownReplacement.Item1.g != otherReplacement.Item1.g || ownReplacement.Item1.b != otherReplacement.Item1.b || ownReplacement.Item2.a != otherReplacement.Item2.a || ownReplacement.Item2.r != otherReplacement.Item2.r || ownReplacement.Item2.g != otherReplacement.Item2.g || ownReplacement.Item2.b != otherReplacement.Item2.b)
          return false;
      }
      return true;
    }

    public override int GetHashCode()
    {
      // Combines the path, UV2 and replacements with seed 27 and multiplier 13, wrapping on
      // overflow. Each color is packed into one int with a in bits 0–7, r in 8–15, g in 16–23 and
      // b in 24–31, so opaque red (255,0,0,255) packs to 0x0000FFFF.
      int hashWithPath = 27;
      if (this.MeshPath != null)
        hashWithPath += this.MeshPath.GetHashCode();
      int hashWithUVX = hashWithPath * 13 + this.UV2.x.GetHashCode();
      int hashWithUV = hashWithUVX * 13 + this.UV2.y.GetHashCode();
      int colorHash = 27;
      if (this.ColorReplacements != null)
      {
        for (int index = 0; index < this.ColorReplacements.Length; ++index)
        {
          ValueTuple<Color32, Color32> colorReplacement = this.ColorReplacements[index];
          colorHash = colorHash * 13 + (colorReplacement.Item1.a | colorReplacement.Item1.r << 8 | colorReplacement.Item1.g << 16 | colorReplacement.Item1.b << 24);
          colorHash = colorHash * 13 + (colorReplacement.Item2.a | colorReplacement.Item2.r << 8 | colorReplacement.Item2.g << 16 | colorReplacement.Item2.b << 24);
        }
      }
      return hashWithUV * 13 + colorHash;
    }
  }

  /// <summary>
  /// Working buffers filled by the parsers. Once faces are unrolled, verts, uv and colors (when
  /// present) run parallel per vertex and triangles indexes them. vertUVTriIndex holds the OBJ face
  /// corners as 1-based position and uv indices.
  /// </summary>
  public class ObjImporterResult
  {
    public List<Vector3> verts;
    public List<int> triangles;
    public List<Vector2> uv;
    public List<Color32> colors;
    public List<Welremex.Vector2Int> vertUVTriIndex;
  }
}
