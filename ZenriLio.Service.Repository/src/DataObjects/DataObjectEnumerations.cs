/*
 * Defines usage and period states; License.Periods assigns the PeriodState values.
 */
namespace ZenriLio.Service.Repository.DataObjects
{
    public enum UsageState
    {
        Normal = 0,
        Unlocked = 2
    }
    public enum PeriodState
    {
        OK = 0,
        Used = 1,
        Overused = 2,
        Unlocked = 4,
    }
}
