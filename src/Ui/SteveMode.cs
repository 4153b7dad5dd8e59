/*
 * Declares SteveMode, a two-value state: Idle or Acting.
 */
namespace HugeLauncher.Ui
{
    internal enum SteveMode { Idle, Acting }

}
