/*
 * Pairs a card state with its context as one immutable value.
 */
namespace SpellBookCapture.Core;

public readonly record struct CardTransition(CardState State, CardContext Context);
