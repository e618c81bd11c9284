/*
 * Shows this PC's ID and the current licence state, and lets the user activate a licence for this
 * PC. The user can copy the ID, open the online order or contact page, and paste or load licence
 * text. The constructor builds every control first, then fills in the ID and calls ShowStatus,
 * which writes into StatusText. ActivateLicence passes the text box to Edition.Install and calls
 * ShowStatus again. Each result or error goes to the single line under the buttons through the
 * private Show.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AntennaCore.Licensing;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace AntennaDesigner;

/// <summary>Shows the PC ID for ordering a licence and takes a licence for activation.</summary>
public sealed class LicenseWindow : Window
{
	/// <summary>
	/// Starts false and becomes true only after Install returns without throwing; nothing here sets
	/// it back to false.
	/// </summary>
	public bool LicenceActivated { get; private set; }

	/// <summary>
	/// A comma-separated list of family names, with the generic monospace family last as the
	/// fallback.
	/// </summary>
	private static readonly FontFamily Mono = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, monospace");
	private readonly TextBlock FeatureText, StatusText, ResultText;
	private readonly TextBox PcIdBox, LicenseBox;

	public LicenseWindow(string? heading = null)
	{
		Title = "Licence - LW RF Studio";
		Width = 580;
		SizeToContent = SizeToContent.Height;
		CanResize = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;
		ShowInTaskbar = false;
		Background = Brushes.White;
		FontSize = 12.5;
		Icon = DialogKit.AppIcon;

		// IsCancel lets Escape close the window the same way as the button.
		var close = new Button { Content = "Close", Width = 90, Height = 30, HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true, HorizontalContentAlignment = HorizontalAlignment.Center, VerticalContentAlignment = VerticalAlignment.Center };
		close.Click += (_, _) => Close();
		var footerBar = new Border { Background = new SolidColorBrush(Color.FromRgb(245, 245, 245)), Padding = new(14, 10), Child = close };
		DockPanel.SetDock(footerBar, Dock.Bottom);

		FeatureText = new TextBlock { FontSize = 16, FontWeight = FontWeight.SemiBold, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new(0, 0, 0, 4) };
		StatusText = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new(0, 0, 0, 10) };
		ResultText = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
		PcIdBox = new() { IsReadOnly = true, FontFamily = Mono, FontSize = 14, Width = 200, Padding = new(4, 2), VerticalContentAlignment = VerticalAlignment.Center };
		LicenseBox = new()
		{
			Height = 110,
			Margin = new(0, 4, 0, 6),
			AcceptsReturn = true,
			TextWrapping = Avalonia.Media.TextWrapping.Wrap,
			FontFamily = Mono,
			FontSize = 11
		};
		// With a fixed Height of 110, a long licence scrolls inside the box instead of growing the
		// window.
		ScrollViewer.SetVerticalScrollBarVisibility(LicenseBox, Avalonia.Controls.Primitives.ScrollBarVisibility.Auto);
		ToolTip.SetTip(LicenseBox, "Paste the whole licence, from the BEGIN line to the END line");

		var sp = new StackPanel { Margin = new(24, 18, 24, 12) };
		sp.Children.Add(FeatureText);
		sp.Children.Add(StatusText);
		sp.Children.Add(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(40, 40, 40)), Text = "LW RF Studio (PCB Antenna Lab and SmithMatch) runs for 30 days from the first start on a PC. After this trial it needs a licence for that PC.", Margin = new(0, 0, 0, 14) });

		sp.Children.Add(new TextBlock { Text = "1. Get a licence", FontWeight = FontWeight.SemiBold });
		sp.Children.Add(new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Text = "A licence is for one PC. The button opens the order form on midarex.org with this PC ID already filled in:", Margin = new(0, 2, 0, 6) });
		var idRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 16) };
		idRow.Children.Add(PcIdBox);
		idRow.Children.Add(Button("Buy a licence online", new(12, 3), new(8, 0, 0, 0), BuyOnline, bold: true));
		idRow.Children.Add(Button("Copy", new(12, 3), new(8, 0, 0, 0), Copy));
		idRow.Children.Add(Button("Contact form", new(12, 3), new(8, 0, 0, 0), EmailZalritec));
		sp.Children.Add(idRow);

		sp.Children.Add(new TextBlock { Text = "2. Enter the licence you received", FontWeight = FontWeight.SemiBold });
		sp.Children.Add(LicenseBox);
		var laddRow = new StackPanel { Orientation = Orientation.Horizontal };
		laddRow.Children.Add(Button("Activate", new(16, 3), new(0), ActivateLicence));
		laddRow.Children.Add(Button("Load from file...", new(12, 3), new(8, 0, 0, 0), Load));
		sp.Children.Add(laddRow);
		sp.Children.Add(ResultText);

		var root = new DockPanel();
		// The footer must be added before the content: DockPanel fills its remaining space with
		// the last child, so the order puts the footer at the bottom and the form above it.
		root.Children.Add(footerBar);
		root.Children.Add(sp);
		Content = root;

		// These run after all controls exist because ShowStatus and the ID box need them.
		FeatureText.Text = heading ?? "LW RF Studio licence";
		PcIdBox.Text = MachineId.Current();
		ShowStatus();
	}

	private void ShowStatus()
	{
		// With no Problem this is Describe() plus a full stop; otherwise the rejection reason is
		// appended after it.
		StatusText.Text = Edition.Describe() + (Edition.Problem is null ? "." : ". The stored licence was not accepted: " + Edition.Problem);
		// Any state that is not the full edition is shown in red, even when there is no Problem.
		StatusText.Foreground = Edition.IsFull ? Brushes.DarkGreen : Brushes.Firebrick;
	}

	/// <summary>
	/// The click handler ignores sender and arguments and only calls the action; Stretch makes a
	/// button as tall as the tallest control in its row.
	/// </summary>
	internal static Button Button(string text, Thickness padding, Thickness margin, Action click, bool bold = false)
	{
		var b = new Button { Content = text, Padding = padding, Margin = margin, VerticalAlignment = VerticalAlignment.Stretch, VerticalContentAlignment = VerticalAlignment.Center };
		if (bold) b.FontWeight = FontWeight.SemiBold;
		b.Click += (_, _) => click();
		return b;
	}

	private static void CopyId(string id)
	{
		// With no active window, nothing is copied; the copy is not awaited, so the caller goes on
		// at once and a failed copy gives no message here.
		var window = DialogKit.ActiveWindow;
		if (window is not null)
			ObnoTec.Dialogs.CopyText(window, id).ContinueWith(_ => { }, TaskScheduler.Default);
	}

	/// <summary>Opens the website's contact form. The PC ID is left on the clipboard for it.</summary>
	public static void EmailZalritec()
	{
		// The ID is put on the clipboard first, so it is there even when the browser cannot be
		// opened and the message box is shown.
		CopyId(MachineId.Current());
		if (!ObnoTec.Dialogs.OpenPath("https://midarex.org/contact"))
			ObnoTec.Dialogs.Show(DialogKit.ActiveWindow, "Open https://midarex.org/contact and send your PC ID: " + MachineId.Current(), "Licence", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info);
	}

	/// <summary>Opens the order form on midarex.org with this computer's PC ID (pcid=) already filled in.</summary>
	public static void BuyOnline()
	{
		// The ID is read once and used for the clipboard, the URL and the fallback message;
		// EscapeDataString keeps characters such as '&' or '+' from breaking the query string.
		var id = MachineId.Current();
		CopyId(id);
		if (!ObnoTec.Dialogs.OpenPath("https://midarex.org/order?product=SelroRen&pcid=" + Uri.EscapeDataString(id)))
			ObnoTec.Dialogs.Show(DialogKit.ActiveWindow, "Open https://midarex.org/order?product=SelroRen and enter your PC ID: " + id, "Licence", ObnoTec.MsgButtons.OK, ObnoTec.MsgIcon.Info);
	}

	/// <summary>
	/// This is async void, so exceptions other than the two filtered types are not caught here.
	/// </summary>
	private async void Copy()
	{
		try
		{
			await ObnoTec.Dialogs.CopyText(this, PcIdBox.Text ?? "");
			Show("PC ID copied.", Brushes.DimGray);
		}
		catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.ExternalException)
		{
			Show(ex.Message, Brushes.Firebrick);
		}
	}

	private async void Load()
	{
		// Null means the user cancelled the file picker.
		var file = await ObnoTec.Dialogs.OpenFile(this, "Load licence", "Licence (*.txt;*.lic)|*.txt;*.lic|All files|*.*");
		if (file is null) return;
		// Loading only replaces the box text; nothing is activated until Activate is pressed.
		try { LicenseBox.Text = File.ReadAllText(file); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Show(ex.Message, Brushes.Firebrick); }
	}

	private void ActivateLicence()
	{
		try
		{
			// Install either returns the licence info or throws; a LicenseException message is
			// shown as it is, and IO or access errors are reported as a failure to save. Other
			// exceptions are not caught here.
			var info = Edition.Install(LicenseBox.Text ?? "");
			LicenceActivated = true;
			Show("Activated for " + info.Name + ". Thank you!", Brushes.DarkGreen);
			// The status line is refreshed so it shows the new edition instead of the trial state.
			ShowStatus();
		}
		catch (LicenseException ex) { Show(ex.Message, Brushes.Firebrick); }
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Show("The licence could not be saved: " + ex.Message, Brushes.Firebrick); }
	}

	/// <summary>
	/// This private Show(string, IBrush) only sets the result line; it does not open the window
	/// like Window.Show().
	/// </summary>
	private void Show(string text, IBrush colour)
	{
		ResultText.Text = text;
		ResultText.Foreground = colour;
	}
}
