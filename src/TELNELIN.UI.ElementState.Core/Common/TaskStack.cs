using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TELNELIN.UI.ElementState.Core.Common
{
    /// <summary>
    /// Queues actions and runs them one at a time, directly, as a task, or on timer ticks.
    /// </summary>
    public class TaskStack
    {
        private Task _TaskAction;
        /// <summary>
        /// Stack of actions to complete within a task.
        /// </summary>
        private List<Action> ActionStack = new List<Action>();
        private DispatcherTimer Timer;

        public object Tag { get; set; }

        public bool PendingActions
        {
            get 
            {
                return ActionStack.Count > 0;
            }
        }

        public bool RunningAction { get; private set; }

        /// <summary>
        /// Setting this false will process every pending action, the most recently added first. 
        /// Setting this true will ensure only the very latest action is ran after the current has completed.
        /// Use true for action that aren't crucial, and false for actions that must all be run.
        /// </summary>
        public bool Verbose = true;
        public bool ExecuteTasked = true;

        private DispatcherPriority _Priority = DispatcherPriority.Invalid;

        public TaskStack(DispatcherPriority priority = DispatcherPriority.Background)
        {
            _Priority = priority;
        }

        public TimeSpan TimerInterval
        {
            get
            {
                if (Timer != null)
                    return Timer.Interval;
                return TimeSpan.FromMilliseconds(0);
            }
            set
            {
                if (Timer == null)
                {
                    // The timer is created on first set with the constructor's priority, but is
                    // not started here.
                    Timer = new DispatcherTimer(_Priority);
                    Timer.Interval = value;
                    Timer.Tick += Timer_Tick;
                }
                else
                    Timer.Interval = value;
            }
        }

        public bool TimerActive
        {
            get
            {
                return Timer != null && Timer.IsEnabled;
            }
        }

        void Timer_Tick(object sender, EventArgs e)
        {
            // Faulted and canceled tasks count as finished, since their status values follow
            // RanToCompletion.
            if (!ExecuteTasked || _TaskAction == null
                || _TaskAction.Status >= TaskStatus.RanToCompletion)
                ExecuteAction();
        }

        /// <summary>
        /// Adds an action to the action stack. When no TimerInterval is set, the action is executed right away unless an action is running.
        /// When a TimerInterval greater than 0 is set and the timer has not been started, the timer will be enabled so that
        /// the pending actions are processed on its ticks.
        /// </summary>
        /// <param name="action"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void AddAction(Action action)
        {
            ActionStack.Add(action);
            // A non-zero interval means Timer exists, because the getter returns zero without one.
            if (TimerInterval == TimeSpan.FromMilliseconds(0))
            {
                if (!RunningAction)
                    ExecuteAction();
            }
            else if (Timer.IsEnabled == false)
                Timer.Start();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void ExecuteAction()
        {
            Action action = null;
            // Stops the timer once the queue is empty, so ticks stop until the next AddAction.
            if (!PendingActions && TimerInterval != TimeSpan.FromMilliseconds(0))
                Timer.Stop();

            if (PendingActions)
            {                
                // The most recently added action runs first.
                action = ActionStack.Last();
                if (action != null)
                {
                    if (Verbose)
                    {
                        // Clearing drops older pending actions, so only the latest runs.
                        ActionStack.Clear();
                    }
                    else
                        ActionStack.Remove(action);
                }
            }

            if (action != null)
            {
                RunningAction = true;
                if (ExecuteTasked)
                    _TaskAction = Task.Factory.StartNew(action)
                        .ContinueWith(o =>
                        {
                            // Locked like AddAction, so no action starts between these two steps.
                            lock (this)
                            {
                                RunningAction = false;
                                // With no active timer, the continuation drains the queue itself.
                                if (!TimerActive)
                                    ExecuteAction();
                            }
                        });
                else
                {
                    try { action.Invoke(); }
                    finally { RunningAction = false; }
                }
            }
        }
        /// <summary>
        /// Creates a background wait task, but will allow commands to not be blocked on the UI thread
        /// </summary>
        /// <param name="task"></param>
        public static void WaitWithPumping(Task task)
        {
            if (task == null) throw new ArgumentNullException("task");

            // PushFrame keeps pumping this thread's dispatcher until the continuation sets
            // Continue to false.
            var nestedFrame = new DispatcherFrame();
            task.ContinueWith(_ => nestedFrame.Continue = false);
            Dispatcher.PushFrame(nestedFrame);
            // The task is already complete here; Wait rethrows any fault as AggregateException.
            task.Wait();
        }
    }
}
