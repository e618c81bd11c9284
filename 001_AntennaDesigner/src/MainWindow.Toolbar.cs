/*
 * Supplies the guided tour's per-step hooks: each step names the control to point at and, where
 * needed, selects an editor or view tab first. Steps 9 to 11 also switch the wave animation and
 * the pattern/wave radio buttons, and the window also handles clearing the recent-projects list.
 */
using Avalonia.Controls;
using Avalonia.Media;

namespace AntennaDesigner;

public partial class MainWindow
{
    private void SelectEditorTab(int tab) { EditorTabs.SelectedIndex = tab; }
    private void SelectViewTab(int tab) { ViewTabs.SelectedIndex = tab; }

    private Control TourStep1Target() => MainMenu;
    private Control TourStep2Target() => EditorTabs;
    private void TourStep2Show() => SelectEditorTab(0);
    private Control TourStep3Target() => EditorTabs;
    private void TourStep3Show() => SelectEditorTab(1);
    private Control TourStep4Target() => EditorTabs;
    private void TourStep4Show() => SelectEditorTab(2);
    private Control TourStep5Target() => EditorTabs;
    private void TourStep5Show() => SelectEditorTab(4);
    private Control TourStep6Target() => GeometryTools;
    private void TourStep6Show() => SelectViewTab(0);
    private Control TourStep7Target() => RunBar;
    private Control TourStep8Target() => ViewTabs;
    private void TourStep8Show() => SelectViewTab(1);
    private Control TourStep9Target() => ViewTabs;
    private void TourStep9Show() { SelectViewTab(6); Wave3D.Stop(); ShowPatternRadio.IsChecked = true; }
    private Control TourStep10Target() => ViewTabs;
    /// <summary>
    /// Starts the animation only after the wave radio is checked on view tab 6.
    /// </summary>
    private void TourStep10Show() { SelectViewTab(6); ShowWaveRadio.IsChecked = true; Wave3D.Start(); }
    private Control TourStep11Target() => ViewTabs;
    /// <summary>
    /// Stops the animation from step 10 before leaving tab 6 for tab 7.
    /// </summary>
    private void TourStep11Show() { Wave3D.Stop(); ShowPatternRadio.IsChecked = true; SelectViewTab(7); }
    private Control TourStep12Target() => MainMenu;
    private void TourFinish() { SelectEditorTab(0); SelectViewTab(0); }
    /// <summary>
    /// Passes a null sender, so that handler must not depend on its sender.
    /// </summary>
    private void TourStartTemplate() => NewFromTemplate_Click(null, new Avalonia.Interactivity.RoutedEventArgs());

    private void ClearRecentProjects_Click(object a, Avalonia.Interactivity.RoutedEventArgs b)
    {
        _settings.RecentProjects.Clear();
        // Saves right after clearing so the emptied list is what gets stored.
        _settings.Save();
    }
}
