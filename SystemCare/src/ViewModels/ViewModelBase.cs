using System.ComponentModel;
using System.Windows;

namespace SystemCare.ViewModels;

/// <summary>
/// Base of the older version's view models: change notification by property name, and message
/// boxes asked of the view through MessageBoxRequest (the view shows them, see MvvmMessageBoxEventArgs).
/// </summary>
public class ViewModelBase : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    public event EventHandler<MvvmMessageBoxEventArgs>? MessageBoxRequest;

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Asks the view to show a message box; resultAction, when given, gets the button chosen.
    /// With no view subscribed nothing is shown.
    /// </summary>
    protected void MessageBox_Show(Action<MessageBoxResult>? resultAction, string messageBoxText, string caption = "", MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None, MessageBoxOptions options = MessageBoxOptions.None)
    {
        MessageBoxRequest?.Invoke(this, new MvvmMessageBoxEventArgs(resultAction!, messageBoxText, caption, button, icon, defaultResult, options));
    }

    /// <summary>The view models' log: their entries go to the application's log (Serilog, see App).</summary>
    protected class Log
    {
        /// <summary>Writes the entry as an error: the view models log the exceptions they catch.</summary>
        public void WriteEntry(string input)
        {
            Serilog.Log.Error("{Entry}", input);
        }
    }
}

/// <summary>Raised by DiagnoseViewModel to have the diagnosis items collected.</summary>
public delegate void CheckDiagnose();

/// <summary>Asks the hosting window to show a tab: first the main tab, then the tab inside it.</summary>
public delegate void ChangeUITab(int mainTab, int subTab);

/// <summary>The area a diagnosis item belongs to; it picks the tab GoDiagnoseCommand opens.</summary>
public enum EDiagOrigin
{
    Clean,
    Initialization,
    SysMonitoring,
    Disk,
    Registry
}
