/*
 * Maps a 2D location on a group's surface to a 3D direction by treating each coordinate as an arc
 * length. Y divided by the radius tilts the group direction about the horizontal axis, then X
 * divided by the radius turns it in the negative sense about the new vertical axis. With radius
 * 100, location (0, 50) tilts by 0.5 radians and does not turn. Rotations keep the direction's
 * length.
 */
namespace Garvivo.Concepts;

using Microsoft.Xna.Framework;

public class SphereSurfaceLocationRules {
    public Vector3 GetSurfaceDirection(Vector2 location, Vector3 groupDirection, Vector3 groupUpVector,
                                       float sphereRadius) {
        var inverseSphereRadius = 1 / sphereRadius;
        var z               = location.X * inverseSphereRadius;
        var x               = location.Y * inverseSphereRadius;
        var horizontalAxis  = Vector3.Cross(groupDirection, groupUpVector);

        horizontalAxis.Normalize();

        var verticalRotation       = Matrix.CreateFromAxisAngle(horizontalAxis, x);
        var verticallyRotatedPoint = Vector3.Transform(groupDirection, verticalRotation);
        var verticalAxis           = Vector3.Cross(verticallyRotatedPoint, horizontalAxis);

        verticalAxis.Normalize();

        var revHorizontalRotation      = Matrix.CreateFromAxisAngle(verticalAxis, -z);
        var horizontallyRevRotatedPoint = Vector3.Transform(verticallyRotatedPoint, revHorizontalRotation);

        return horizontallyRevRotatedPoint;
    }
}
