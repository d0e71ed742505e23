namespace ProjectileCam.Logic;

/// <summary>
/// Which shots a view is wanted for: FullScreenWhen, WindowWhen and PreviewWhen all take it.
/// </summary>
public enum When
{
    Never,
    AimedAtCreature,
    AllShots,
}
