/*
 * Creates, checks and removes Windows Task Scheduler tasks through the late-bound Schedule.Service
 * COM object, with each method connecting afresh and working in the root folder.
 * ScheduleOneShotRetry registers a hidden task for the current user that runs one executable
 * within a start/end window, and refuses to overwrite a same-named task whose description differs.
 * DeleteTaskIfOwned removes a task only when IsOwnedTask matches its description or action text,
 * and it swallows every failure. TaskExists also swallows failures, reporting false when anything
 * goes wrong.
 */
using System;
using System.Globalization;
using System.Security.Principal;

namespace MeltaRia.Reporter
{
    public sealed class WindowsTaskSchedulerAdapter : ITaskSchedulerAdapter
    {
        public void ScheduleOneShotRetry(
            string taskName,
            string exePath,
            string arguments,
            DateTime startUtc,
            DateTime endUtc,
            string description)
        {
            // A null type means the COM class is not registered, so scheduling fails loudly here,
            // whereas the other methods quietly return.
            Type scheduler = Type.GetTypeFromProgID("Schedule.Service");
            if (scheduler == null)
            {
                throw new InvalidOperationException("Task Scheduler COM service unavailable.");
            }

            dynamic service = Activator.CreateInstance(scheduler);
            service.Connect();
            dynamic root = service.GetFolder("\\");
            dynamic existing = null;
            // GetTask throws when no task has that name, so a failure leaves existing null and
            // registration goes ahead.
            try { existing = root.GetTask(taskName); } catch { }
            if (existing != null)
            {
                string existingDescription = "";
                // An unreadable description stays empty, which then only matches an empty expected
                // description.
                try { existingDescription = (string)existing.Definition.RegistrationInfo.Description; } catch { }
                // A task with the same name and the same description is treated as this adapter's
                // own and is overwritten by the registration below; any other description stops
                // here.
                if (!string.Equals(existingDescription, description, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Diagnostic task name collision.");
                }
            }

            // The task runs as the current user's SID, which is also passed to
            // RegisterTaskDefinition below.
            string sid = WindowsIdentity.GetCurrent().User.Value;
            dynamic definition = service.NewTask(0);
            definition.RegistrationInfo.Description = description;
            definition.Principal.UserId = sid;
            definition.Principal.LogonType = 3;
            definition.Principal.RunLevel = 0;
            definition.Settings.Hidden = true;
            definition.Settings.StartWhenAvailable = true;
            definition.Settings.DisallowStartIfOnBatteries = false;
            definition.Settings.StopIfGoingOnBatteries = false;
            // Settings take ISO 8601 durations: the run is limited to one minute, and "PT0S" lets
            // the scheduler delete the task as soon as it expires past EndBoundary.
            definition.Settings.ExecutionTimeLimit = "PT1M";
            definition.Settings.MultipleInstances = 2;
            definition.Settings.DeleteExpiredTaskAfter = "PT0S";
            // Trigger type 1 is a time trigger, firing once at StartBoundary.
            dynamic trigger = definition.Triggers.Create(1);
            // The format appends a literal Z without converting the value, so callers must pass
            // times already in UTC.
            trigger.StartBoundary = startUtc.ToString(
                "yyyy-MM-ddTHH:mm:ss'Z'",
                CultureInfo.InvariantCulture);
            trigger.EndBoundary = endUtc.ToString(
                "yyyy-MM-ddTHH:mm:ss'Z'",
                CultureInfo.InvariantCulture);
            // Action type 0 runs an executable with the given arguments.
            dynamic action = definition.Actions.Create(0);
            action.Path = exePath;
            action.Arguments = arguments;
            // Flag 6 creates the task or updates an existing one, which is how a same-description
            // task passed by the check above gets replaced.
            root.RegisterTaskDefinition(taskName, definition, 6, sid, null, 3);
        }

        public void DeleteTaskIfOwned(
            string taskName,
            string[] allowedDescriptions,
            string[] allowedActionSubstrings,
            bool stopFirst)
        {
            // Blank names are ignored before any COM work.
            if (string.IsNullOrWhiteSpace(taskName))
            {
                return;
            }
            try
            {
                Type scheduler = Type.GetTypeFromProgID("Schedule.Service");
                if (scheduler == null)
                {
                    return;
                }
                dynamic service = Activator.CreateInstance(scheduler);
                service.Connect();
                dynamic root = service.GetFolder("\\");
                dynamic task = null;
                try
                {
                    task = root.GetTask(taskName);
                }
                catch
                {
                    return;
                }
                if (task == null)
                {
                    return;
                }
                // A task under this name that matches neither allow-list is left untouched.
                if (!IsOwnedTask(task, allowedDescriptions, allowedActionSubstrings))
                {
                    return;
                }
                if (stopFirst)
                {
                    // A failure to stop is ignored so that deletion is still attempted.
                    try { task.Stop(0); } catch { }
                }
                root.DeleteTask(taskName, 0);
            }
            catch
            {
                // Cleanup must never break user work.
            }
        }

        public bool TaskExists(string taskName)
        {
            try
            {
                Type scheduler = Type.GetTypeFromProgID("Schedule.Service");
                if (scheduler == null)
                {
                    return false;
                }
                dynamic service = Activator.CreateInstance(scheduler);
                service.Connect();
                dynamic root = service.GetFolder("\\");
                // GetTask throws for a missing name, which the catch turns into false.
                object t = root.GetTask(taskName);
                return t != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true on the first match of either test: an exact ordinal description match, or
        /// any non-empty substring found case-insensitively in the "path arguments" text of any
        /// action. A null list skips its test.
        /// </summary>
        private static bool IsOwnedTask(
            dynamic task,
            string[] allowedDescriptions,
            string[] allowedActionSubstrings)
        {
            try
            {
                string description = (string)task.Definition.RegistrationInfo.Description;
                if (allowedDescriptions != null)
                {
                    foreach (string expected in allowedDescriptions)
                    {
                        if (string.Equals(description, expected, StringComparison.Ordinal))
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }

            // Each test has its own try, so a failure reading the description does not prevent the
            // action scan.
            try
            {
                int actionCount = (int)task.Definition.Actions.Count;
                // The COM Actions collection is 1-based, hence counting from 1 to Count.
                for (int i = 1; i <= actionCount; i++)
                {
                    dynamic action = task.Definition.Actions.Item(i);
                    string path = "";
                    string args = "";
                    try { path = (string)action.Path ?? ""; } catch { }
                    try { args = (string)action.Arguments ?? ""; } catch { }
                    // A null or unreadable part becomes empty, so path C:\App\r.exe with arguments
                    // --retry gives "c:\app\r.exe --retry".
                    string combined = (path + " " + args).ToLowerInvariant();
                    if (allowedActionSubstrings != null)
                    {
                        foreach (string substring in allowedActionSubstrings)
                        {
                            if (!string.IsNullOrEmpty(substring) &&
                                combined.IndexOf(substring.ToLowerInvariant(), StringComparison.Ordinal) >= 0)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            // Reached when nothing matched or both reads failed.
            return false;
        }
    }
}
