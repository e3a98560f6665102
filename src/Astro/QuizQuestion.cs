/*
 * Immutable record bundling a quiz question's topic, text, options, Correct value and explanation.
 */
namespace Astronomy.Astro;

public sealed record QuizQuestion(string Topic, string Question, string[] Options, int Correct, string Explanation);
