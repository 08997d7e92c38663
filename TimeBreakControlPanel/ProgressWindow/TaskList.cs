/*
 * Runs a list of named actions one by one on a background thread and publishes each one's state
 * and error text through property-change notifications that the progress window binds to. A failed
 * task sets flags that decide whether later tasks are skipped. OnAllTasksDone fires once the loop
 * ends.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;

namespace TimeBreakControlPanel.ProgressWindow
{
    public class TaskInfo
    {
        public Action TaskAction { get; set; }
        /// <summary>
        /// Turns the caught exception into the text shown for a failed task; it is called without a
        /// null check, so it must be set for any task that can throw.
        /// </summary>
        public Func<Exception, string> ErrorMessageOnException { get; set; }
        /// <summary>When this task fails, the tasks after it are skipped.</summary>
        public bool SkipRemainingTasksOnException { get; set; }
        /// <summary>This task is skipped when an earlier task failed.</summary>
        public bool SkipIfEarlierException { get; set; }
    }

    public enum TaskState
    {
        Waiting,
        Running,
        Done,
        Failed,
        Skipped
    }

    /// <summary>One task as the progress window shows it.</summary>
    public class TaskItem : INotifyPropertyChanged
    {
        public TaskItem(string name, TaskInfo info)
        {
            Name = name;
            Info = info;
        }

        public string Name { get; }
        internal TaskInfo Info { get; }

        private TaskState _state = TaskState.Waiting;
        public TaskState State
        {
            get { return _state; }
            // Setters raise PropertyChanged on whichever thread sets them, which here is the
            // worker thread.
            set { _state = value; OnPropertyChanged("State"); }
        }

        private string _errorMessage;
        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; OnPropertyChanged("ErrorMessage"); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public class TaskList
    {
        public ObservableCollection<TaskItem> Tasks { get; } = new ObservableCollection<TaskItem>();

        /// <summary>Raised on the worker thread when every task has run or been skipped.</summary>
        public event EventHandler OnAllTasksDone;

        public void AddTask(string name, TaskInfo info)
        {
            Tasks.Add(new TaskItem(name, info));
        }

        /// <summary>Runs the tasks in order on a worker thread, so the window stays responsive.</summary>
        public void Start()
        {
            // The thread is a background thread, so it does not keep the process alive after the
            // application exits.
            new Thread(_runTasks) { IsBackground = true }.Start();
        }

        private void _runTasks()
        {
            bool earlierException = false;
            bool skipRemaining = false;
            foreach (var task in Tasks)
            {
                // skipRemaining skips every later task, while earlierException skips only the
                // tasks that opt in. Example: A fails without SkipRemainingTasksOnException, B has
                // SkipIfEarlierException and is skipped, and C has neither flag and still runs.
                if (skipRemaining || (earlierException && task.Info.SkipIfEarlierException))
                {
                    task.State = TaskState.Skipped;
                    continue;
                }
                task.State = TaskState.Running;
                try
                {
                    task.Info.TaskAction();
                    task.State = TaskState.Done;
                }
                catch (Exception e)
                {
                    task.ErrorMessage = task.Info.ErrorMessageOnException(e);
                    task.State = TaskState.Failed;
                    earlierException = true;
                    // Once true it stays true, since every later task takes the skip branch and
                    // never reaches this catch.
                    skipRemaining = task.Info.SkipRemainingTasksOnException;
                }
            }
            // Raised whether or not any task failed.
            OnAllTasksDone?.Invoke(this, EventArgs.Empty);
        }
    }
}
