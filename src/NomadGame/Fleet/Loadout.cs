namespace NomadGame.Fleet
{
    /// <summary>A ship loadout that an <see cref="ILoadoutAuthority"/> is asked to install.</summary>
    public sealed class Loadout
    {
    }
}
