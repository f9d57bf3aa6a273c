namespace SystemCare.Views;

/// <summary>Raised by the tray icon's open entry and its double click (IconView.CallCloseApp).</summary>
public delegate void CloseApplicationEvent();

/// <summary>Raised by the tray icon's alert entries to show the application at a tab (IconView.CallShowApp).</summary>
public delegate void ShowApplicationEvent(int tab);
