/*
 * Immutable value pairing a batch state with its batch context.
 */
namespace SpellBookCapture.Core;

public readonly record struct BatchTransition(BatchState State, BatchContext Context);
