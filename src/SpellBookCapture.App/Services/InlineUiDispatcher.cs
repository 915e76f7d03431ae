/*
 * Runs each action at once on the calling thread, then returns an already completed task.
 */
namespace SpellBookCapture.App.Services;

public sealed class InlineUiDispatcher : IUiDispatcher
{
    public Task InvokeAsync(Action action)
    {
        action();
        return Task.CompletedTask;
    }
}
