namespace ProjectileCam.Logic;

/// <summary>
/// Where the projectile camera rides, in the order of the [Camera] Framing description.
/// </summary>
public enum Framing
{
    Ride,
    Chase,
    Side,
    Behind,
}
