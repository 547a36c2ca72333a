/*
 * Worker run states; new entries begin as Stop and reconciliation toggles them.
 */
namespace arxServer;

public enum enumWStatus
{
    Running = 0,
    Stop = 1,
}
