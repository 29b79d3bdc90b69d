/*
 * Runs a connectivity check for a dialog. OnShow stores the cancel and success callbacks, resets
 * the bound flags and title, then starts a background task that asks the API for internet
 * connectivity up to four times. On the first positive answer, the UI thread clears the busy flag
 * and calls the success callback. If every attempt fails, the UI thread instead sets Error and the
 * no-internet title. Once the task is running, bound properties are changed only through the
 * dispatcher, so the view sees them on its own thread.
 */
using LLEAPSimulatorUpdateClient.Helpers;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using LLEAPSimulatorUpdateClient.Properties;

namespace LLEAPSimulatorUpdateClient.UserInterface
{
    class CheckInternetConnectionViewModel : NotifyPropertyChangedBase
    {
        private readonly API _api;
        private Action _cancelAction;
        private Action _successAction;
        private bool _isCheckingInternetAccess;
        public bool IsCheckingInternetAccess
        {
            get => _isCheckingInternetAccess;
            set
            {
                _isCheckingInternetAccess = value;
                NotifyPropertyChanged(() => IsCheckingInternetAccess);
            }
        }

        private bool _error;
        public bool Error
        {
            get => _error;
            set
            {
                _error = value;
                NotifyPropertyChanged(() => Error);
            }
        }
        public ICommand CloseCommand
        {
            get
            {
                // A new command is built on each read and is always executable; it runs the cancel
                // callback stored by OnShow, so it relies on OnShow having run first.
                return new DelegateCommand(
                    delegate (object o)
                    {
                        _cancelAction.Invoke();
                    },
                    delegate (object o)
                    {
                        return true;
                    }
                );
            }
        }

        private string title;
        public string Title
        {
            get => title; 
            set 
            {
                title = value;
                NotifyPropertyChanged(()=>Title);
            }
        }
        
        public CheckInternetConnectionViewModel(API api)
        {
            _api = api;
        }

        

        public void OnShow(Action cancelAction, Action successAction)
        {
            _cancelAction = cancelAction;
            _successAction = successAction;
            // Resetting these before the task starts lets a repeated call, such as a retry, clear
            // an earlier error and show the busy state again.
            IsCheckingInternetAccess = true;
            Title = Resources.InternetConnectionCheck;
            Error = false;
            new Task(() =>
            {
                try
                {
                    Log.Info("Verify internet connectivity on simulator");
                    var gotInternet = false;
                    // The worst case is about 30 seconds: four attempts, each waiting up to 7 s
                    // for a reply, plus a 0.5 s pause after each failed one (4 × 7.5 s).
                    for (int i = 0; i < 4; i++)
                    {

                        try
                        {
                            var ret = _api.GetInternetConnectivity();
                            // A false reply, or one that does not arrive within 7000 ms, counts as
                            // a failed attempt; an exception from the call or the wait is
                            // swallowed below and also moves on to the next attempt.
                            if (ret.Wait(7000) && ret.Result)
                            {

                                // This is set on the worker thread before the break, so the check
                                // after the loop skips the failure branch; the assignment inside
                                // the dispatched action plays no part in that check.
                                gotInternet = true;
                                System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    Log.Info("Got internet");
                                    gotInternet = true;
                                    Error = false;
                                    IsCheckingInternetAccess = false;
                                    _successAction.Invoke();
                                }));
                                break;
                            }
                                                                           
                        }
                        catch (Exception)
                        {
                            //Ignore
                        }

                        Thread.Sleep(500);
                    }

                    if (!gotInternet)
                    {
                        Log.Error("No internet found");
                        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            Error = true;
                            IsCheckingInternetAccess = false;
                            Title = Resources.InternetConnectionCheck_NoInternet;
                        }));
                    }
                }
                catch (Exception ex)
                {
                    // Only failures outside the per-attempt catch reach here; the UI still leaves
                    // the busy state and shows the error.
                    Log.Error(ex, "Error trying to check for internet connection");
                    System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() => {
                        Error = true;
                        IsCheckingInternetAccess = false;
                    }));
                }
            }).Start();
            
        }

    }
}
