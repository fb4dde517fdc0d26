namespace Albatross.UI;

/// <summary>The screen currently shown in the main window.</summary>
public enum Section { Receive, Control, Devices, History, Settings }
