/*
 * Lists six link states, each pinned to a fixed number from 0 to 5.
 */
namespace JalriTec.Core;

public enum LinkState
{
    NoPhone = 0,
    Idle = 1,
    Searching = 2,
    Connected = 3,
    NeedsUpdate = 4,
    Error = 5,
}
