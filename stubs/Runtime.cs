// Stand-in for the BelveNex platform's plug-in SDK (host side): the base classes, attributes and exceptions
// that the OCR plug-in's runtimes use, and the host call that runs one step. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BelveNex.Plugins.Types;

namespace BelveNex.Plugins
{
    /// <summary>Names the plug-in's definition class, whose assembly holds the activity definitions.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
        public Type DefinedBy { get; set; }
    }

    /// <summary>An activity definition: the host creates its binder for each step.</summary>
    public abstract class Activity
    {
        public abstract Type BinderType { get; }
    }

    public abstract class Activity<TBinder> : Activity where TBinder : new()
    {
        public override Type BinderType => typeof(TBinder);
    }
}

namespace BelveNex.Plugins.Runtime
{
    public enum RuntimeErrors
    {
        InvalidInteger = 1,
        RuntimeNotFound = 2
    }

    public class BelveNexException : Exception
    {
        public BelveNexException(string message) : base(message) { }
    }

    public class AmAbortException : BelveNexException
    {
        public AmAbortException() : base("The task was aborted.") { }
    }

    public class ActivityException : BelveNexException
    {
        public Enum Code { get; }

        public ActivityException(Enum code, string format, params object[] args)
            : base(args.Length == 0 ? Regex.Replace(format, @" ?\{\d+\}", string.Empty) : string.Format(format, args))
        {
            Code = code;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ActivityRuntimeAttribute : Attribute
    {
        public Type Executes { get; set; }
    }

    public class ExecuteArgs
    {
        public object Binder { get; set; }
        public bool ContinueOnError { get; set; }
    }

    /// <summary>What a step handed back: its log lines, datasets and variables, and the error that ended it.</summary>
    public class StepResult
    {
        public List<string> Log { get; } = new List<string>();
        public Dictionary<string, DataSet> Datasets { get; } = new Dictionary<string, DataSet>();
        public Dictionary<string, object> Variables { get; } = new Dictionary<string, object>();
        public Exception Error { get; set; }
    }

    public abstract class ActivityRuntime
    {
        private ExecuteArgs args;
        private StepResult result;

        public int Progress { get; set; }
        public bool IsTaskAborting { get; set; }

        protected abstract void ExecuteStep(ExecuteArgs args);

        /// <summary>The host's call that runs one step.</summary>
        public StepResult Run(ExecuteArgs args)
        {
            this.args = args;
            result = new StepResult();
            try
            {
                ExecuteStep(args);
                Progress = 100;
            }
            catch (Exception ex)
            {
                result.Error = ex;
            }
            return result;
        }

        /// <summary>The host pumps its window messages here; this stand-in has none, so it only yields.</summary>
        public void PumpMessages()
        {
            Thread.Sleep(1);
        }

        protected void Log(string format, params object[] args)
        {
            result.Log.Add(args.Length == 0 ? format : string.Format(format, args));
        }

        /// <summary>Runs an action that may fail: the error is logged, then rethrown unless the step continues on error.</summary>
        protected void Muffle(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex) when (!(ex is AmAbortException))
            {
                Log("Error: {0}", ex.Message);
                if (!args.ContinueOnError)
                    throw;
            }
        }

        protected void CreateDataset(string name, DataSet dataset)
        {
            result.Datasets[name] = dataset;
        }

        protected void UpdateVariable(string name, object value)
        {
            result.Variables[name] = value;
        }

        protected int GetInt(string name, string text)
        {
            if (!int.TryParse(text, out int value))
                throw new ActivityException(RuntimeErrors.InvalidInteger, "The setting {0} is not a whole number: '{1}'.", name, text);
            return value;
        }
    }

    /// <summary>The plug-in's entry class derives from it: the host runs a step through it.</summary>
    public abstract class AmRuntime
    {
        /// <summary>The activity definition named (with or without its "Activity" suffix) in the plug-in's definition assembly.</summary>
        public Activity FindActivity(string name)
        {
            var definedBy = GetType().GetCustomAttribute<PluginAttribute>().DefinedBy;
            var type = definedBy.Assembly.GetTypes().FirstOrDefault(t => typeof(Activity).IsAssignableFrom(t) && !t.IsAbstract
                && (t.Name == name || t.Name == name + "Activity"));
            if (type == null)
                throw new ActivityException(RuntimeErrors.RuntimeNotFound, "No activity named {0}.", name);
            return (Activity)Activator.CreateInstance(type);
        }

        public StepResult Execute(Activity activity, object binder, bool continueOnError = false)
        {
            var runtime = GetType().Assembly.GetTypes().FirstOrDefault(t => typeof(ActivityRuntime).IsAssignableFrom(t)
                && t.GetCustomAttribute<ActivityRuntimeAttribute>()?.Executes == activity.GetType());
            if (runtime == null)
                throw new ActivityException(RuntimeErrors.RuntimeNotFound, "No runtime executes {0}.", activity.GetType().Name);
            var instance = (ActivityRuntime)Activator.CreateInstance(runtime);
            return instance.Run(new ExecuteArgs { Binder = binder, ContinueOnError = continueOnError });
        }
    }
}
