/*
 * Names the four screen corners where the projectile window can sit.
 */
namespace ProjectileCam.Logic;

public enum Corner
{
    TopRight = 0,
    TopLeft = 1,
    BottomRight = 2,
    BottomLeft = 3,
}
