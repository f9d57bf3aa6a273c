using System.Collections.ObjectModel;
using System.Windows.Input;
using LiteDB;
using SystemCare.DataAccess;

namespace SystemCare.ViewModels;

/// <summary>
/// What an alert is about. The first three carry a value that the alert rules check; the others
/// report an event.
/// </summary>
public enum EAlertType
{
    /// <summary>Memory in use, in percent: a rule alerts above its limit.</summary>
    MemoryUsagePerc,
    /// <summary>Free space on the main drive, in percent: a rule alerts below its limit.</summary>
    DiskFreeSpacePerc,
    /// <summary>Free space on the main drive, in MB: a rule alerts below its limit.</summary>
    DiskFreeSpace,
    /// <summary>A program newly starting with Windows.</summary>
    NewInitApps,
    /// <summary>A disk health (S.M.A.R.T.) finding.</summary>
    SMART
}

/// <summary>An alert text a view model hands to AlertsViewModel.reportAlert.</summary>
public class AlertValue
{
    public string strValue { get; set; } = "";
}

/// <summary>A limit on one kind of value, kept in the "alertrules" collection.</summary>
public class AlertRule
{
    public int Id { get; set; }
    public EAlertType Type { get; set; }
    public int Limit { get; set; }

    /// <summary>True while the last value reported was past the limit.</summary>
    [BsonIgnore]
    public bool Triggered { get; set; }
}

/// <summary>One alert raised, newest last.</summary>
public class Alert
{
    public DateTime Time { get; set; }
    public EAlertType Type { get; set; }
    public string Text { get; set; } = "";
}

/// <summary>
/// Collects the alerts the other view models report and holds the rules that turn reported values
/// into alerts. AlertRulesView lists the rules; AddRuleView adds one.
/// </summary>
public class AlertsViewModel : ViewModelBase
{
    const string dbCollectionName = "alertrules";

    private ICommand? _addRuleCommand;

    public ObservableCollection<Alert> Alerts { get; } = new ObservableCollection<Alert>();
    public ObservableCollection<AlertRule> Rules { get; } = new ObservableCollection<AlertRule>();

    /// <summary>The kinds of value a rule can watch.</summary>
    public EAlertType[] RuleTypes { get; } = { EAlertType.MemoryUsagePerc, EAlertType.DiskFreeSpacePerc, EAlertType.DiskFreeSpace };
    public EAlertType NewRuleType { get; set; }
    public int NewRuleLimit { get; set; }

    public ICommand AddRuleCommand => _addRuleCommand ??= new RelayCommand(o => AddRule());

    public AlertsViewModel()
    {
        foreach (AlertRule rule in DataProvider.getDbCollectionList<AlertRule>(dbCollectionName))
        {
            Rules.Add(rule);
        }
    }

    /// <summary>Keeps a rule for NewRuleType at NewRuleLimit.</summary>
    public void AddRule()
    {
        AlertRule rule = new AlertRule { Type = NewRuleType, Limit = NewRuleLimit };
        DataProvider.InsertDbCollection<AlertRule>(dbCollectionName, rule);
        Rules.Add(rule);
    }

    /// <summary>
    /// Checks a value against the rules of its type. A rule alerts when the value goes past its
    /// limit, and again only after the value has come back within it.
    /// </summary>
    public void reportIntValue(int value, EAlertType type)
    {
        foreach (AlertRule rule in Rules)
        {
            if (rule.Type != type)
            {
                continue;
            }
            bool past = type == EAlertType.MemoryUsagePerc ? value > rule.Limit : value < rule.Limit;
            if (past && !rule.Triggered)
            {
                reportAlert(AlertText(type, value, rule.Limit), type);
            }
            rule.Triggered = past;
        }
    }

    public void reportAlert(string alert, EAlertType type)
    {
        Alerts.Add(new Alert { Time = DateTime.Now, Type = type, Text = alert });
    }

    private static string AlertText(EAlertType type, int value, int limit)
    {
        switch (type)
        {
            case EAlertType.MemoryUsagePerc:
                return "Uso de memória em " + value + "% (limite " + limit + "%)";
            case EAlertType.DiskFreeSpacePerc:
                return "Espaço livre na unidade principal em " + value + "% (limite " + limit + "%)";
            default:
                return "Espaço livre na unidade principal em " + value + " MB (limite " + limit + " MB)";
        }
    }
}
