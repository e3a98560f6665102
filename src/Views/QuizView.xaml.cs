/*
 * Runs a multiple-choice quiz inside a user control by rebuilding the Host panel for each screen:
 * topic cards, then one question at a time, then a result summary. Picking a card calls Start,
 * which draws up to ten random questions and resets progress. ShowQuestion shuffles the options
 * and records where the correct one landed. Answer scores the click and shows feedback with a
 * button that moves on to the next question or to ShowResult. The best score per topic lives in
 * AppSettings.Current.QuizBest and is saved only when beaten.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Astronomy.Astro;
using Astronomy.Services;
using Key = System.Windows.Input.Key;

namespace Astronomy.Views;

public partial class QuizView : UserControl
{
    private readonly Random _rnd = new();
    /// <summary>
    /// Holds at most ten questions, drawn afresh by each Start call; _index points into this list.
    /// </summary>
    private List<QuizQuestion> _questions = new();
    private string _topic = "";
    private int _index;
    private int _score;
    private int _correctShown;     // which button is correct after shuffle
    private bool _answered;
    /// <summary>
    /// Option texts in the order shown on the buttons for the current question, built by
    /// ShowQuestion.
    /// </summary>
    private string[] _shuffled = Array.Empty<string>();

    public QuizView()
    {
        InitializeComponent();
        ShowTopics();
    }

    /// <summary>
    /// WPF's FindResource throws when the key is not found, so these helpers need the named styles
    /// and brushes in scope.
    /// </summary>
    private Style St(string key) => (Style)FindResource(key);
    private Brush Br(string key) => (Brush)FindResource(key);

    private void Back_Click(object sender, RoutedEventArgs e) => ShowTopics();

    // --- Topic selection ---
    private void ShowTopics()
    {
        BackButton.Visibility = Visibility.Collapsed;
        SubText.Text = "Tio frågor per ämne – testa vad du har lärt dig";
        Host.Children.Clear();

        var wrap = new WrapPanel();
        // Adds a synthetic "mix" topic after the real ones; its slug is also the key for its best
        // score and is special-cased in Start and TopicTitle.
        var all = QuizBank.Topics.Append(("mix", "Blandat", "Tio frågor från alla ämnen"));
        foreach (var (topic, title, desc) in all)
        {
            // For "mix" the whole bank counts, otherwise only questions whose Topic matches the
            // slug.
            int count = topic == "mix" ? QuizBank.All.Length : QuizBank.All.Count(q => q.Topic == topic);
            AppSettings.Current.QuizBest.TryGetValue(topic, out int best);
            var card = new Border
            {
                Style = St("Card"), Width = 250, Margin = new Thickness(0, 0, 14, 14), Cursor = System.Windows.Input.Cursors.Hand,
                Child = new StackPanel
                {
                    Children =
                    {
                        new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold },
                        new TextBlock { Text = desc, Style = St("Muted"), FontSize = 12.5, Margin = new Thickness(0, 4, 0, 10),
                            TextWrapping = TextWrapping.Wrap, Height = 36 },
                        new TextBlock { Text = best > 0 ? $"Bästa resultat: {best} av {Math.Min(count, 10)}" : $"{count} frågor i banken",
                            FontSize = 12, Foreground = best >= Math.Min(count, 10) * 0.8 ? Br("GoodBrush") : Br("MutedBrush") }
                    }
                }
            };
            // The card's original background is captured before any hover so MouseLeave can
            // restore it.
            var hover = Br("HoverBrush"); var normal = card.Background;
            card.MouseEnter += (_, _) => card.Background = hover;
            card.MouseLeave += (_, _) => card.Background = normal;
            string t = topic;
            card.MouseLeftButtonUp += (_, _) => Start(t);
            wrap.Children.Add(card);
        }
        Host.Children.Add(wrap);
    }

    private void Start(string topic)
    {
        _topic = topic;
        var pool = topic == "mix" ? QuizBank.All.ToList()
            : QuizBank.All.Where(q => q.Topic == topic).ToList();
        // Sorting by random keys shuffles the pool, and Take(10) keeps up to ten questions;
        // ShowQuestion then reads _questions[0], so the topic needs at least one question.
        _questions = pool.OrderBy(_ => _rnd.Next()).Take(10).ToList();
        _index = 0;
        _score = 0;
        BackButton.Visibility = Visibility.Visible;
        ShowQuestion();
    }

    // --- A question ---
    private void ShowQuestion()
    {
        QuizQuestion q = _questions[_index];
        // Clearing the flag here re-enables Answer for the new question.
        _answered = false;
        string title = TopicTitle();
        SubText.Text = $"{title} · fråga {_index + 1} av {_questions.Count} · {_score} rätt hittills";
        Host.Children.Clear();

        // Progress bar
        var bar = new ProgressBar { Maximum = _questions.Count, Value = _index, Margin = new Thickness(0, 0, 0, 20) };
        Host.Children.Add(bar);

        Host.Children.Add(new TextBlock
        {
            Text = q.Question, FontSize = 21, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 18)
        });

        // Shuffle options but remember which index is correct
        int[] order = Enumerable.Range(0, q.Options.Length).OrderBy(_ => _rnd.Next()).ToArray();
        _shuffled = order.Select(i => q.Options[i]).ToArray();
        _correctShown = Array.IndexOf(order, q.Correct);

        // The list is filled before any click can happen, so each handler receives every button of
        // this question.
        var buttons = new List<Button>();
        for (int i = 0; i < _shuffled.Length; i++)
        {
            // The for-loop variable is shared by all lambdas, so each handler needs its own copy
            // of the index.
            int choice = i;
            var btn = new Button
            {
                Style = St("BaseButton"), HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(18, 12, 18, 12), Margin = new Thickness(0, 0, 0, 10), FontSize = 15,
                FontWeight = FontWeights.Normal,
                Content = new TextBlock { Text = $"{(char)('A' + i)}.  {_shuffled[i]}", TextWrapping = TextWrapping.Wrap }
            };
            btn.Click += (_, _) => Answer(choice, buttons);
            buttons.Add(btn);
            Host.Children.Add(btn);
        }
    }

    private string TopicTitle()
    {
        if (_topic == "mix") return "Blandat";
        return QuizBank.Topics.FirstOrDefault(t => t.Slug == _topic).Title ?? "";
    }

    private void Answer(int choice, List<Button> buttons)
    {
        // Guards against a second click scoring twice before the buttons stop taking input.
        if (_answered) return;
        _answered = true;
        var q = _questions[_index];
        bool correct = choice == _correctShown;
        if (correct) _score++;

        for (int i = 0; i < buttons.Count; i++)
        {
            // Turning off hit testing blocks further clicks without the disabled look, so the
            // colours set below stay visible.
            buttons[i].IsHitTestVisible = false;
            // The correct button is always marked; the chosen button is marked as wrong only when
            // it differs, and every other button is dimmed.
            if (i == _correctShown)
            {
                buttons[i].Background = new SolidColorBrush(Color.FromRgb(20, 83, 45));
                buttons[i].BorderBrush = Br("GoodBrush");
            }
            else if (i == choice)
            {
                buttons[i].Background = new SolidColorBrush(Color.FromRgb(90, 28, 28));
                buttons[i].BorderBrush = Br("BadBrush");
            }
            else buttons[i].Opacity = 0.5;
        }

        // Explanation + next
        var fb = new Border { Style = St("Card"), Margin = new Thickness(0, 8, 0, 0) };
        var fbPanel = new StackPanel();
        fbPanel.Children.Add(new TextBlock { Text = correct ? "Rätt!" : "Inte riktigt.", FontSize = 17,
            FontWeight = FontWeights.SemiBold, Foreground = correct ? Br("GoodBrush") : Br("BadBrush") });
        fbPanel.Children.Add(new TextBlock { Text = q.Explanation, TextWrapping = TextWrapping.Wrap, FontSize = 14,
            LineHeight = 21, Margin = new Thickness(0, 6, 0, 14) });
        var nextBtn = new Button
        {
            Style = St("PrimaryButton"), HorizontalAlignment = HorizontalAlignment.Left,
            Content = _index + 1 < _questions.Count ? "Nästa fråga" : "Se resultatet"
        };
        // Advancing past the last question switches to the result screen instead of indexing
        // beyond the list.
        nextBtn.Click += (_, _) => { _index++; if (_index < _questions.Count) ShowQuestion(); else ShowResult(); };
        fbPanel.Children.Add(nextBtn);
        fb.Child = fbPanel;
        Host.Children.Add(fb);

        // Refreshes the header so the running score includes this answer.
        SubText.Text = $"{TopicTitle()} · fråga {_index + 1} av {_questions.Count} · {_score} rätt hittills";
        nextBtn.Focus();
    }

    private void ShowResult()
    {
        int total = _questions.Count;
        var s = AppSettings.Current;
        s.QuizBest.TryGetValue(_topic, out int prev);
        // Only a strictly higher score replaces the stored best, and settings are saved only in
        // that case.
        bool newBest = _score > prev;
        if (newBest) { s.QuizBest[_topic] = _score; s.Save(); }

        Host.Children.Clear();
        SubText.Text = TopicTitle() + " · klart";
        Host.Children.Add(new TextBlock { Text = $"{_score} av {total} rätt", FontSize = 40, FontWeight = FontWeights.Bold });
        // Thresholds scale with the round size: for ten questions, 8 or 9 gives the second message
        // and 5 to 7 the third; for seven questions, 0.8 × 7 = 5.6, so 6 is needed.
        string msg = _score == total ? "Fullt hus – imponerande!" :
                     _score >= total * 0.8 ? "Mycket bra – du kan det här." :
                     _score >= total * 0.5 ? "Bra jobbat! Läs fördjupningen i programmet och försök igen." :
                     "Det här ämnet finns det mer att upptäcka i – utforska programmet och gör om quizet.";
        Host.Children.Add(new TextBlock { Text = msg, FontSize = 16, Margin = new Thickness(0, 6, 0, 4), TextWrapping = TextWrapping.Wrap });
        if (newBest)
            Host.Children.Add(new TextBlock { Text = "Nytt personligt rekord!", FontSize = 14, Foreground = Br("GoodBrush"), FontWeight = FontWeights.SemiBold });
        else if (prev > 0)
            Host.Children.Add(new TextBlock { Text = $"Ditt bästa resultat: {prev} av {total}", Style = St("Muted"), FontSize = 13 });

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 22, 0, 0) };
        var again = new Button { Style = St("PrimaryButton"), Content = "Nya frågor i samma ämne" };
        // Start redraws a fresh random set for the same topic and resets index and score.
        again.Click += (_, _) => Start(_topic);
        var other = new Button { Content = "Välj ett annat ämne", Margin = new Thickness(10, 0, 0, 0) };
        other.Click += (_, _) => ShowTopics();
        actions.Children.Add(again); actions.Children.Add(other);
        Host.Children.Add(actions);
    }
}
