/*
 * Lists sync states. WebPage treats Offline as a reason not to open.
 */
namespace Ixralio.Windows.Services;

public enum SyncState
{
    Idle = 0,
    Syncing = 1,
    Offline = 2,
    Problem = 3,
}
