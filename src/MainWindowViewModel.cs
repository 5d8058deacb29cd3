using System;
using System.Windows;
using System.Windows.Threading;

namespace TicketDbg
{
    class MainWindowViewModel : PropertyNotifyClass
    {
        private Window _window;

        public MainWindowViewModel(Window window, Engine engine)
        {
            _debuggerEngine = engine;
            _window = window;

            // Poll the engine state to close the window once the work is over
            var timer = new DispatcherTimer();
            timer.Tick += new EventHandler(CheckForAutoClose);
            timer.Interval = new TimeSpan(0, 0, 0, 0, 500);
            timer.Start();
            _window.Closed += (sender, e) => timer.Stop();
        }

        private Engine _debuggerEngine;
        public Engine DebuggerEngine
        {
            get { return _debuggerEngine; }
            set { _debuggerEngine = value; OnPropertyChanged("DebuggerEngine"); }
        }

        private int _progress;
        public int Progress
        {
            get { return _progress; }
            set { _progress = value; OnPropertyChanged("Progress"); }
        }

        public void CheckForAutoClose(object sender, EventArgs e)
        {
            if (_debuggerEngine.Status == Engine.StatusCategories.Error
                || _debuggerEngine.Status == Engine.StatusCategories.Done)
            {
                if (_debuggerEngine.UserTextEntered && _debuggerEngine.IsUserTextFromCommandLine)
                {
                    _window.Close();
                }
                else if (!_debuggerEngine.UserTextEntered)
                {
                    _window.Close();
                }
            }
            if (_debuggerEngine.AbortUI)
            {
                _window.Close();
            }
        }

    }
}
