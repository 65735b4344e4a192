/*
 * Enumerates three event types: work item changes and two build completions.
 */
namespace Zaldaza.TeamAlert
{
    internal enum NotificationEventType
    {
        WorkItemChangedEvent,
        BuildCompletionEvent,
        BuildCompletionEvent2
    }
}
