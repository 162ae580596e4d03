/*
 * Declares one operation that tries to install a requested loadout and returns a reason string.
 */
namespace NomadGame.Fleet
{
    public interface ILoadoutAuthority
    {
        bool TryInstall(Loadout request, out string reason);
    }
}
