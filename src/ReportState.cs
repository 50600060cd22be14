/*
 * Lifecycle of an ErrorReport, from creation through send to done or canceled.
 */
namespace GameOpsReporter
{
    public enum ReportState
    {
        WAITING,
        SEND,
        DONE,
        CANCELED
    }
}
