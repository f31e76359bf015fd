/*
 * Holds one shared, lazily created connected-device count as a string, and tells bound listeners
 * whenever it changes.
 */
using System;
using System.ComponentModel;

public sealed class CounterState : INotifyPropertyChanged
{
    // Singleton instance
    private static readonly Lazy<CounterState> _instance = new(() => new CounterState());
    public static CounterState Instance => _instance.Value;

    private string _connectedDeviceCount;
    public string ConnectedDeviceCount
    {
        get => _connectedDeviceCount;
        // Raises PropertyChanged only when the value differs, so setting an equal value sends no
        // notification.
        set { if (_connectedDeviceCount != value) { _connectedDeviceCount = value; OnPropertyChanged(); } }
    }

    private CounterState() { }

    public event PropertyChangedEventHandler PropertyChanged;
    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
