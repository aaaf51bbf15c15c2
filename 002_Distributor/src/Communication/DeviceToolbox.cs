/*
 * Declares the kinds of device task, two negative sentinel progress values for showing a spinner
 * or hiding progress, and a callback signature that reports a task's progress.
 */
namespace Distributor.Communication
{
    public enum TaskTypes
    {
        TaskUpload, 
        TaskDownload,
        TaskInstall, 
        TaskRead, 
        TaskWait
    }
    public static class ProgressValues
    {
        public const int ShowSpinner = -1;
        public const int HideProgress = -2;
    }

    public delegate void ProgressUpdateDelegate(TaskTypes taskType, string taskDescription, float progress);
}
