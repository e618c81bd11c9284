/*
 * Shows the trial reminder dialog, with the remaining days in the message and three choices. Buy
 * opens the online order without closing the dialog. Enter licence sets EnterLicence and closes,
 * so the caller can read that flag after the dialog returns and move on to licence entry. Continue
 * trial leaves the flag false.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>The reminder that this is an unlicenced trial. Buying is the primary
/// action; "Enter licence..." is offered for people who already have one.</summary>
public sealed class TrialWindow : Window
{
    /// <summary>
    /// True only after the Enter licence button has been clicked; every other way of closing leaves
    /// it false.
    /// </summary>
    public bool EnterLicence { get; private set; }

    public TrialWindow(int daysLeft)
    {
        DialogKit.Dialog(this, "LW RF Studio - free trial", 440, true);
        CanResize = false;
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock
        {
            Text = "You are using the free trial",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{daysLeft} day" + (daysLeft == 1 ? "" : "s") + " left of the 30-day trial. " +
                   "All functions work during the trial. " +
                   "Buy a licence to keep using LW RF Studio afterwards: the order form opens with the ID of this PC already filled in.",
            TextWrapping = TextWrapping.Wrap
        });
        // IsDefault makes Enter trigger the purchase, keeping buying the primary action.
        var buy = new Button
        {
            Content = "Buy now",
            IsDefault = true,
            FontWeight = FontWeight.SemiBold,
            Padding = new Thickness(22, 5)
        };
        // Only launches the purchase; the dialog stays open so the user can still pick another
        // option.
        buy.Click += (_, _) => LicenseWindow.BuyOnline();
        var enter = new Button
        {
            Content = "Enter licence...",
            Padding = new Thickness(14, 5),
            Margin = new Thickness(8, 0, 0, 0)
        };
        enter.Click += (_, _) =>
        {
            // Set before Close so the flag is already in place when the caller resumes after the
            // dialog ends.
            EnterLicence = true;
            Close();
        };
        var cont = DialogKit.CancelButton(this, "Continue trial", new Thickness(14, 5),
            new Thickness(8, 0, 0, 0));
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
            Children = { buy, enter, cont }
        });
        Content = panel;
    }
}
