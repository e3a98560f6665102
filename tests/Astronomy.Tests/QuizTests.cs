/*
 * Checks the quiz bank: each topic has a title and at least ten questions, and each question
 * belongs to a listed topic, has a correct index within its options, and repeats no option.
 */
using Astronomy.Astro;

namespace Astronomy.Tests;

public class QuizTests
{
    [Fact]
    public void EveryTopicAndTheMixHaveTenQuestionsWithAValidAnswer()
    {
        foreach (var (slug, title, _) in QuizBank.Topics)
        {
            Assert.False(string.IsNullOrWhiteSpace(title));
            Assert.True(QuizBank.All.Count(q => q.Topic == slug) >= 10, slug);
        }
        Assert.All(QuizBank.All, q =>
        {
            Assert.Contains(QuizBank.Topics, t => t.Slug == q.Topic);
            Assert.InRange(q.Correct, 0, q.Options.Length - 1);
            Assert.Equal(q.Options.Length, q.Options.Distinct().Count());
        });
    }
}
