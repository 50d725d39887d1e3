/*
 * A capture job's two states: not yet started, or under way.
 */
namespace EACapture.Models
{
    public enum CaptureJobState
    {
        NotStarted,
        InProgress
    }
}
