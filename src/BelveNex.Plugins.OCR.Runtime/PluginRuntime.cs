using System;
using System.Runtime.InteropServices;
using BelveNex.Plugins.Runtime;

namespace BelveNex.Plugins.OCR.Runtime
{
    /// <summary>
    /// Custom plugin generic runtime thread execution
    /// </summary>
    public class ThreadExecution
    {
        /// <summary>
        /// Function delegate used for thread invocation
        /// Implement your method as Function and pass in ThreadExecution
        /// </summary>
        public delegate void Function();

        /// <summary>
        /// Helper method to start the function in a worker thread and handle any interruptions during its execution
        /// </summary>
        /// <param name="function">Function to invoke in runtime thread</param>
        /// <param name="activityRuntime">ActivityRuntime executed in runtime thread</param>
        public static void Execute(Function function, ActivityRuntime activityRuntime)
        {
            bool threadEnded = false;
            Exception threadException = null;

            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    try
                    {
                        function();
                    }
                    catch (Exception ex)
                    {
                        threadException = ex;
                    }
                }
                finally
                {
                    threadEnded = true;
                }
            });

            thread.Start();

            while (!threadEnded)
            {
                activityRuntime.PumpMessages();

                if (activityRuntime.Progress < 80)
                {
                    activityRuntime.Progress++;
                }

                if (activityRuntime.IsTaskAborting)
                {
                    thread.Abort();
                    throw new AmAbortException();
                }
            }

            if (threadException != null)
            {
                throw threadException;
            }

        }
    }

    /// <summary>
    /// Custom plugin generic class that act as entry point for the plugin execution
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [Guid("4F39718F-59DB-4DD3-8DD9-2C1F1047F18D")]
	[Plugin(DefinedBy = typeof(OCRPlugin))]
    public class OCRPluginRuntime : AmRuntime
    {
    }
}
