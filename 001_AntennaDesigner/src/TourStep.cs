using System;
using Avalonia.Controls;

namespace AntennaDesigner;

/// One step of the tour: its title and text, the control it points at, what is done before
/// it is shown, and whether it is the last one.
public sealed record TourStep(string Title, string Text, Func<Control>? Target = null, Action? Prepare = null, bool Last = false);
