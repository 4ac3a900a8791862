/*
 * Holds one status entry for display: a fixed title plus a message, an optional number with its
 * format string, a unit, an icon name and an expandable flag. Each settable property writes its
 * backing field through SetProperty, which raises PropertyChanged with the caller's property name
 * only when the value really changes, so a bound view refreshes just on real changes. The
 * string-message constructors wrap the text and arguments in a StatusMessage and chain to the
 * typed ones, so every path ends in the three-argument constructor.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Eldatix.Mitedor.BrameNia.ClientBackend.Status;

public class StatusDescription : INotifyPropertyChanged
{
    /// <summary>
    /// Starts as an empty string rather than null, unlike the other backing fields, so Unit reads
    /// as empty until it is set.
    /// </summary>
    private string _Unit = string.Empty;

    public StatusDescription(string title, StatusMessage message, string iconName)
    {
        // These assignments go through the setters while PropertyChanged has no subscribers yet,
        // so construction raises no event anyone can see.
        Title = title;
        Message = message;
        IconName = iconName;
    }

    public StatusDescription(string title, StatusMessage message, string iconName, double number, string numberFormat)
         : this(title, message, iconName)
    {
        Number = number;
        NumberFormat = numberFormat;
    }

    public StatusDescription(string title, string message, string iconName, params object[] messageArguments)
         : this(title, new StatusMessage(message, messageArguments), iconName)
    {
    }

    public StatusDescription(string title, string message, string iconName, double number, string numberFormat, params object[] messageArguments)
         : this(title, new StatusMessage(message, messageArguments), iconName, number, numberFormat)
    {
    }

    /// <summary>
    /// Title is set once in the constructor and never raises PropertyChanged.
    /// </summary>
    public string Title { get; }

    private StatusMessage _Message;
    /// <summary>
    /// Value
    /// </summary>
    public StatusMessage Message
    {
        get => _Message;
        set => SetProperty(ref _Message, value);
    }

    private double? _Number;
    /// <summary>
    /// Value as number, use it or message/arguments not both, will override message and arguments. 
    /// </summary>
    public double? Number
    {
        get => _Number;
        set => SetProperty(ref _Number, value);
    }

    private string _NumberFormat;
    /// <summary>
    /// Value format to present the value with.
    /// </summary>
    public string NumberFormat
    {
        get => _NumberFormat;
        set => SetProperty(ref _NumberFormat, value);
    }

    public string Unit
    {
        get => _Unit;
        set => SetProperty(ref _Unit, value);
    }

    private string _IconName;
    /// <summary>
    /// Icon that is presented together with value to illustrate the type of value.
    /// </summary>
    public string IconName
    {
        get => _IconName;
        set => SetProperty(ref _IconName, value);
    }

    private bool _IsExpandable;
    public bool IsExpandable
    {
        get => _IsExpandable;
        set => SetProperty(ref _IsExpandable, value);
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
    {
        // object.Equals treats two nulls as equal and compares boxed values, so setting Number to
        // 2.5 twice raises the event only the first time and returns false the second.
        if (object.Equals(storage, value))
        {
            return false;
        }
        storage = value;
        OnPropertyChanged(propertyName);
        return true;
    }

}
