/*
 * Combines pass or fail with whether it changed: values 2 and 3 are the failing states and the odd
 * values are the changed ones, so FailChanged is 3.
 */
namespace Seldevel.Alerts
{
    using System.ComponentModel.DataAnnotations;

    public enum ConditionTriggeredState
    {
        [Display(Name = "Passing")]
        PassUnchanged = 0,

        [Display(Name = "Started Passing")]
        PassChanged = 1,

        [Display(Name = "Failing")]
        FailUnchanged = 2,

        [Display(Name = "Started Failing")]
        FailChanged = 3
    }
}
