/*
 * View model for the splash window. HasTimedOut raises a change notification on every set.
 * IsSummary reports whether the process command line contains "-summary". CloseCommand raises
 * CloseRequest so the window can close itself.
 */
using System;
using System.Windows.Input;

namespace LLEAPSimulatorUpdateClient;

public class SplashViewModel : LLEAPSimulatorUpdateClient.Helpers.NotifyPropertyChangedBase
{
    private bool hasTimedOut;
    public bool HasTimedOut
    {
        get { return hasTimedOut; }
        set
        {
            hasTimedOut = value;
            NotifyPropertyChanged(() => HasTimedOut);
        }
    }

    public bool IsSummary => System.Environment.CommandLine.Contains("-summary");
    /// <summary>
    /// Creates a new command object on each read. It can always execute, and does nothing when no
    /// handler is subscribed.
    /// </summary>
    public ICommand CloseCommand => new LLEAPSimulatorUpdateClient.Helpers.DelegateCommand(o =>
    {
        if (CloseRequest != null)
            CloseRequest();
    }, o => true);

    public event Action CloseRequest;
}
