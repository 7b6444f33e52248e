using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using PCHealthAI.Core.ViewModels.Checkup;
using PCHealthAI.Domain.Agent;

namespace PCHealthAI.App.Themes;

/// <summary>
/// Partial class for CheckupTemplates.xaml — wires step interrupt, permission
/// decisions and question answers to CheckupViewModel commands.
/// </summary>
public partial class CheckupTemplates : ResourceDictionary
{
    public CheckupTemplates()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Resolved from the container on every access, so handlers always reach whatever instance
    /// App.Services registers for CheckupViewModel rather than holding one of their own.
    /// </summary>
    private static CheckupViewModel Vm =>
        App.Services.GetRequiredService<CheckupViewModel>();

    // ── Step interrupt ─────────────────────────────────────────────────────
    private void StopStep_Click(object sender, RoutedEventArgs e) =>
        Vm.InterruptCommand.Execute(null);

    // ── Permission card decisions ──────────────────────────────────────────
    private void PermissionAllowOnce_Click(object sender, RoutedEventArgs e) =>
        Decide(sender, PermissionChoice.AllowOnce);

    private void PermissionAllowSession_Click(object sender, RoutedEventArgs e) =>
        Decide(sender, PermissionChoice.AllowSession);

    private void PermissionDeny_Click(object sender, RoutedEventArgs e) =>
        Decide(sender, PermissionChoice.Deny);

    private static void Decide(object sender, PermissionChoice choice)
    {
        // Clicks from elements whose DataContext is not a permission card are ignored, so a
        // template reused elsewhere never sends a decision.
        if (sender is not FrameworkElement { DataContext: PermissionCardItem card }) return;
        // The trailing null is passed for every choice; only the request id and the choice come
        // from the card.
        Vm.DecideCommand.Execute(new PermissionChoiceArgs(card.Request.RequestId, choice, null));
    }

    // ── Question card answers ──────────────────────────────────────────────
    private void QuestionOption_Click(object sender, RoutedEventArgs e)
    {
        // The option button's DataContext is the option string itself, so the owning card has to
        // come in through Tag.
        if (sender is not Button { DataContext: string option } btn) return;
        if (btn.Tag is not QuestionCardItem card) return;
        Vm.AnswerCommand.Execute(new QuestionAnswerArgs(card.SessionId, card.QuestionId, option));
    }

    private void QuestionFreeText_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: QuestionCardItem card } btn) return;
        // Blank or whitespace-only input is dropped without sending; the box keeps its text.
        if (btn.Tag is not TextBox tb || string.IsNullOrWhiteSpace(tb.Text)) return;
        Vm.AnswerCommand.Execute(new QuestionAnswerArgs(card.SessionId, card.QuestionId, tb.Text.Trim()));
        // Cleared only after the answer is sent, so a skipped send leaves the typed text in place.
        tb.Clear();
    }

    // ── Consent card ──────────────────────────────────────────────────────
    private void ConsentAllow_Click(object sender, RoutedEventArgs e) =>
        Vm.ConsentCommand.Execute(true);

    private void ConsentNotNow_Click(object sender, RoutedEventArgs e) =>
        Vm.ConsentCommand.Execute(false);

    // ── Follow-up chips & summary actions ──────────────────────────────────
    private void FollowUp_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { DataContext: string text })
        {
            // The chip text is placed in the composer first because StartOrSendCommand takes no
            // argument and reads from there.
            Vm.ComposerText = text;
            Vm.StartOrSendCommand.Execute(null);
        }
    }

    private void SummaryDone_Click(object sender, RoutedEventArgs e) =>
        Vm.EndCheckupCommand.Execute(null);
}
