/*
 * Button event payloads: ToEvent turns a received message into an event record by adding the
 * caller-supplied receive time, while the other fields pass through unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SpellBookCapture.Core.Buttons;

public sealed record ButtonEventMessage(
    string EventType,
    bool AppWasRunning,
    IReadOnlyDictionary<string, string> Arguments)
{
    public ButtonEvent ToEvent(DateTimeOffset receivedAt) =>
        new(EventType, receivedAt, AppWasRunning, Arguments);
}

public sealed record ButtonEvent(
    string EventType,
    DateTimeOffset ReceivedAt,
    bool AppWasRunning,
    IReadOnlyDictionary<string, string> Arguments);
