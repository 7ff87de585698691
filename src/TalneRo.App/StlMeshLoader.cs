/*
 * Loads an STL file into a WPF mesh. TryLoad reads all the bytes, and LooksBinary picks either the
 * binary or the ASCII parser. Both parsers feed AddTriangle, which appends three new positions for
 * each triangle without sharing vertices. Any exception, a very short file, or a mesh with no
 * positions all give null.
 */
using System.Windows.Media.Media3D;

namespace TalneRo.App;

/// <summary>Lecture rapide STL binaire avec repli ASCII.</summary>
internal static class StlMeshLoader
{
    public static MeshGeometry3D? TryLoad(string filePath)
    {
        try
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            if (bytes.Length < 15)
            {
                return null;
            }

            MeshGeometry3D mesh = LooksBinary(bytes) ? ParseBinary(bytes) : ParseAscii(System.Text.Encoding.UTF8.GetString(bytes));
            return mesh.Positions.Count == 0 ? null : mesh;
        }
        catch
        {
            return null;
        }
    }

    private static bool LooksBinary(byte[] bytes)
    {
        if (bytes.Length < 84)
        {
            return false;
        }

        // A binary STL has an 80-byte header, a 4-byte triangle count, then 50 bytes per triangle.
        // A count of 2 therefore expects 184 bytes. The uint is multiplied by a long, so large
        // counts cannot overflow.
        uint triangleCount = BitConverter.ToUInt32(bytes, 80);
        long expected = 84L + triangleCount * 50L;
        if (expected == bytes.Length)
        {
            return true;
        }

        // When the size does not match, the file is still treated as binary unless it starts with
        // "solid" in any letter case.
        string header = System.Text.Encoding.ASCII.GetString(bytes, 0, Math.Min(5, bytes.Length));
        return !header.Equals("solid", StringComparison.OrdinalIgnoreCase);
    }

    private static MeshGeometry3D ParseBinary(byte[] bytes)
    {
        MeshGeometry3D mesh = new();
        uint count = BitConverter.ToUInt32(bytes, 80);
        int offset = 84;

        // Stops at the declared count or when fewer than 50 bytes remain, so a truncated file
        // yields the triangles that fit.
        for (uint i = 0; i < count && offset + 50 <= bytes.Length; i++)
        {
            // Skips the 12-byte facet normal, so normals are ignored.
            offset += 12;
            Point3D v0 = ReadPoint(bytes, offset);
            offset += 12;
            Point3D v1 = ReadPoint(bytes, offset);
            offset += 12;
            Point3D v2 = ReadPoint(bytes, offset);
            offset += 12;
            // Skips the 2-byte attribute field that ends each record.
            offset += 2;
            AddTriangle(mesh, v0, v1, v2);
        }

        return mesh;
    }

    private static Point3D ReadPoint(byte[] bytes, int offset) => new(
        BitConverter.ToSingle(bytes, offset),
        BitConverter.ToSingle(bytes, offset + 4),
        BitConverter.ToSingle(bytes, offset + 8));

    private static MeshGeometry3D ParseAscii(string text)
    {
        MeshGeometry3D mesh = new();
        // Splits on any whitespace and drops empty entries, so line breaks and indentation do not
        // matter.
        string[] tokens = text.Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        List<Point3D> facet = new(3);

        for (int i = 0; i < tokens.Length; i++)
        {
            if (!string.Equals(tokens[i], "vertex", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (i + 3 >= tokens.Length)
            {
                break;
            }

            if (double.TryParse(tokens[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double x) &&
                double.TryParse(tokens[i + 2], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double y) &&
                double.TryParse(tokens[i + 3], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double z))
            {
                facet.Add(new Point3D(x, y, z));
            }

            // Skips the three coordinate tokens whether or not they parsed. A triangle is emitted
            // once three points have been collected, regardless of facet keywords.
            i += 3;
            if (facet.Count == 3)
            {
                AddTriangle(mesh, facet[0], facet[1], facet[2]);
                facet.Clear();
            }
        }

        return mesh;
    }

    /// <summary>
    /// Indices continue from the current position count. For example, the second triangle gets
    /// indices 3, 4 and 5.
    /// </summary>
    private static void AddTriangle(MeshGeometry3D mesh, Point3D v0, Point3D v1, Point3D v2)
    {
        int start = mesh.Positions.Count;
        mesh.Positions.Add(v0);
        mesh.Positions.Add(v1);
        mesh.Positions.Add(v2);
        mesh.TriangleIndices.Add(start);
        mesh.TriangleIndices.Add(start + 1);
        mesh.TriangleIndices.Add(start + 2);
    }
}
