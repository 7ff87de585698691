/*
 * Lists the states a job can be in; Pending is zero, so default(JobStatus) is Pending.
 */
namespace TalneRo.Core.Jobs;

public enum JobStatus
{
    Pending = 0,
    Running = 1,
    Succeeded = 2,
    Failed = 3,
    Retrying = 4,
    Canceled = 5
}
