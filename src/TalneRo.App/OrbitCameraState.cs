/*
 * Keeps an orbit camera as a target point, a distance and an orientation quaternion. Drags rotate
 * the orientation about the camera's own screen axes, pans move the target in the view plane
 * scaled by distance and field of view, and zoom multiplies the distance within limits. The
 * direction properties rotate fixed base axes by the orientation, so forward starts along -Z and
 * the orbit direction is always its opposite.
 */
using System.Numerics;

namespace TalneRo.App;

internal sealed class OrbitCameraState
{
    private const float VectorEpsilon = 1e-6f;
    private static readonly Vector3 BaseForward = new(0f, 0f, -1f);
    private static readonly Vector3 BaseUp = new(0f, 1f, 0f);
    private static readonly Vector3 BaseRight = new(1f, 0f, 0f);

    public Vector3 Target { get; private set; }

    /// <summary>
    /// Stays zero until Reset runs; panning does nothing while it is not positive.
    /// </summary>
    public float Distance { get; private set; }

    public Quaternion Orientation { get; private set; } = Quaternion.Identity;

    public Vector3 ForwardDirection => Vector3.Transform(BaseForward, Orientation);
    public Vector3 UpDirection => Vector3.Transform(BaseUp, Orientation);
    public Vector3 RightDirection => Vector3.Transform(BaseRight, Orientation);
    public Vector3 OrbitDirection => -ForwardDirection;

    public void Reset()
    {
        Target = Vector3.Zero;
        Distance = 6f;

        // Orientation is yaw times pitch, so pitch applies first: forward tilts 18 degrees
        // downward, then swings 40 degrees around the world vertical axis.
        var yawRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, DegreesToRadians(40f));
        var pitchRotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, DegreesToRadians(-18f));
        Orientation = Quaternion.Normalize(yawRotation * pitchRotation);
    }

    public void RotateScreenAxes(Vector2 pixelDelta, Vector2 viewportSize)
    {
        if (viewportSize.X <= 1f ||
            viewportSize.Y <= 1f ||
            !float.IsFinite(pixelDelta.X) ||
            !float.IsFinite(pixelDelta.Y) ||
            pixelDelta.LengthSquared() <= 1e-12f)
        {
            return;
        }

        // A drag across the viewport's shorter side turns the view by pi radians. For example,
        // 800x600 gives pi/600 per pixel, so a 300-pixel drag is a quarter turn.
        var angleScale = MathF.PI / MathF.Min(viewportSize.X, viewportSize.Y);
        var horizontalAngle = -pixelDelta.X * angleScale;
        var verticalAngle = -pixelDelta.Y * angleScale;

        // Both angles go into one axis whose length is the total angle, so a diagonal drag becomes
        // a single rotation.
        var rotationAxis = BaseRight * verticalAngle + BaseUp * horizontalAngle;
        var axisLength = rotationAxis.Length();
        if (!float.IsFinite(axisLength) || axisLength < VectorEpsilon)
        {
            return;
        }

        var rotationDelta = Quaternion.CreateFromAxisAngle(rotationAxis / axisLength, axisLength);
        // Multiplying on the right applies the delta in camera-local axes. Normalizing keeps
        // repeated products at unit length.
        Orientation = Quaternion.Normalize(Orientation * rotationDelta);
    }

    public void PanScreenSpace(Vector2 pixelDelta, float viewportHeight, float fieldOfViewDegrees)
    {
        if (viewportHeight <= 1f || Distance <= 0f)
        {
            return;
        }

        var halfFov = DegreesToRadians(Math.Clamp(fieldOfViewDegrees, 1f, 179f)) / 2f;
        // The view plane at the target is 2*d*tan(fov/2) tall. With d 6 and fov 90 degrees that is
        // 12 units over 600 pixels, or 0.02 units per pixel.
        var worldUnitsPerPixel = (2f * Distance * MathF.Tan(halfFov)) / viewportHeight;
        var translation = (-RightDirection * pixelDelta.X) + (UpDirection * pixelDelta.Y);
        Target += translation * worldUnitsPerPixel;
    }

    public void Zoom(float factor, float minimumDistance, float maximumDistance)
    {
        if (!float.IsFinite(factor) || factor <= 0f)
        {
            return;
        }

        // A factor below 1 moves the camera closer. Math.Clamp throws if minimumDistance exceeds
        // maximumDistance.
        Distance = Math.Clamp(Distance * factor, minimumDistance, maximumDistance);
    }

    private static float DegreesToRadians(float degrees)
    {
        return degrees * MathF.PI / 180f;
    }
}
