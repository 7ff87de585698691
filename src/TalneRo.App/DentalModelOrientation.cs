/*
 * Builds a matrix that rotates a model's axis-aligned bounding box so its longest extent lies on
 * X, its shortest on Y, and the remaining axis on Z. It also provides a helper that computes the
 * axis-aligned box enclosing bounds after any transform.
 */
using System.Windows.Media.Media3D;

namespace TalneRo.App;

internal static class DentalModelOrientation
{
    /// <summary>
    /// The middle extent must be at least 15% longer than the shortest one. Otherwise, for example
    /// with sizes 10, 11 and 60 (11/10 = 1.1), the shortest axis is ambiguous and the identity is
    /// returned.
    /// </summary>
    private const double MinimumAxisSeparationRatio = 1.15;

    public static Matrix3D CreateClinicalAxisTransform(Rect3D bounds)
    {
        if (bounds.IsEmpty ||
            !double.IsFinite(bounds.SizeX) ||
            !double.IsFinite(bounds.SizeY) ||
            !double.IsFinite(bounds.SizeZ))
        {
            return Matrix3D.Identity;
        }

        var extents = new[] { bounds.SizeX, bounds.SizeY, bounds.SizeZ };
        var ordered = Enumerable.Range(0, extents.Length)
            .OrderBy(index => extents[index])
            .ThenBy(index => index)
            .ToArray();
        var transverseAxis = ordered[0];
        var mesiodistalAxis = ordered[1];
        var occlusogingivalAxis = ordered[2];

        if (extents[transverseAxis] <= 0 ||
            extents[mesiodistalAxis] / extents[transverseAxis] < MinimumAxisSeparationRatio)
        {
            return Matrix3D.Identity;
        }

        var occlusogingival = Axis(occlusogingivalAxis);
        var transverse = Axis(transverseAxis);
        // The third axis comes from the cross product of the two chosen axes. For sizes X=10,
        // Y=30, Z=60 this is (0,0,1)×(1,0,0)=(0,1,0).
        var labiolingual = Vector3D.CrossProduct(occlusogingival, transverse);
        if (labiolingual.LengthSquared < 0.5)
        {
            return Matrix3D.Identity;
        }

        labiolingual.Normalize();
        // WPF multiplies row vectors, so each new coordinate is the dot product with one column.
        // For the 10/30/60 example, x'=z, y'=x and z'=y.
        return new Matrix3D(
            occlusogingival.X, transverse.X, labiolingual.X, 0,
            occlusogingival.Y, transverse.Y, labiolingual.Y, 0,
            occlusogingival.Z, transverse.Z, labiolingual.Z, 0,
            0, 0, 0, 1);
    }

    public static Rect3D TransformBounds(Rect3D bounds, Matrix3D transform)
    {
        if (bounds.IsEmpty)
        {
            return Rect3D.Empty;
        }

        var result = Rect3D.Empty;
        // All eight corners are transformed and unioned, because a rotated box's extremes can lie
        // at any corner.
        for (var x = 0; x < 2; x++)
        for (var y = 0; y < 2; y++)
        for (var z = 0; z < 2; z++)
        {
            var corner = new Point3D(
                bounds.X + (x * bounds.SizeX),
                bounds.Y + (y * bounds.SizeY),
                bounds.Z + (z * bounds.SizeZ));
            result.Union(transform.Transform(corner));
        }

        return result;
    }

    private static Vector3D Axis(int index)
    {
        return index switch
        {
            0 => new Vector3D(1, 0, 0),
            1 => new Vector3D(0, 1, 0),
            _ => new Vector3D(0, 0, 1)
        };
    }
}
