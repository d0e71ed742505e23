namespace ProjectileCam.Logic;

/// <summary>
/// The view a shot gets from Decision.Choose: None means no view at all.
/// </summary>
public enum View
{
    None,
    Window,
    FullScreen,
}
