using System;
using System.IO;
using System.Xml;
using Dalvonia.CommonTypes;

namespace Dalvonia.Scheduler
{
    // The scheduled tasks that start and end a backup run or a throttling period: a daily trigger
    // at a minute of the day on chosen week days. Windows keeps them in its Task Scheduler; here the
    // tasks are kept in ScheduledTasks.xml of the job folder, which gives their next and last runs.
    // A task's name comes from the features (AppConfig:Windows<Role>SchedulerTaskName), so the
    // callers can remove it by name.
    public class WindowsTaskScheduler
    {
        public static readonly WindowsTaskScheduler StartBackupInstance = new WindowsTaskScheduler("StartBackup");
        public static readonly WindowsTaskScheduler EndBackupInstance = new WindowsTaskScheduler("EndBackup");
        public static readonly WindowsTaskScheduler StartThrottleInstance = new WindowsTaskScheduler("StartThrottle");
        public static readonly WindowsTaskScheduler EndThrottleInstance = new WindowsTaskScheduler("EndThrottle");

        private const int AllDays = 127;
        private static readonly object _fileLock = new object();

        private readonly string _sRole;

        private WindowsTaskScheduler(string sRole)
        {
            _sRole = sRole;
        }

        private string TaskName
        {
            get
            {
                Settings settings = Settings.GetInstance();
                string name = Convert.ToString(settings.GetValue("AppConfig:Windows" + _sRole + "SchedulerTaskName"));
                if (string.IsNullOrEmpty(name))
                    name = "Dalvonia" + _sRole;
                if (settings._brandingVars.IsBranded)
                    name = name.Replace("Dalvonia", settings._brandingVars.ProductName);
                return name;
            }
        }

        private static string TasksFilePath
        {
            get { return Path.Combine(Settings.GetInstance()._DalvoniaPaths.JobFolder, "ScheduledTasks.xml"); }
        }

        // The backup start (bStart) or end task, at the configured schedule time and days.
        public void vSetWindowsScheduler(bool bStart)
        {
            Configurations configurations = Settings.GetInstance()._Configurations;
            SaveTask(bStart ? configurations.ScheduleStartTime : configurations.ScheduleEndTime, configurations.ScheduleDays, bStart);
        }

        // The throttling start (bStart) or end task, every day.
        public void vSetWindowsThrottleScheduler(bool bStart)
        {
            Configurations configurations = Settings.GetInstance()._Configurations;
            SaveTask(bStart ? configurations.ThrottleStartTime : configurations.ThrottleEndTime, AllDays, bStart);
        }

        public void vRemoveTask(string sTaskName)
        {
            lock (_fileLock)
            {
                XmlDocument doc = LoadTasks();
                XmlNode task = FindTask(doc, sTaskName);
                if (task == null)
                    return;
                task.ParentNode.RemoveChild(task);
                Settings.SaveXml(doc, TasksFilePath);
            }
        }

        // The next time the task fires; DateTime.MinValue when the task is not scheduled.
        public DateTime dtiGetWindowsSchedulerNextRun()
        {
            int nMinutes, nDays;
            if (!ReadTask(out nMinutes, out nDays))
                return DateTime.MinValue;
            DateTime now = DateTime.Now;
            for (int day = 0; day <= 7; day++)
            {
                DateTime run = now.Date.AddDays(day).AddMinutes(nMinutes);
                if (run > now && RunsOn(nDays, run.DayOfWeek))
                    return run;
            }
            return DateTime.MinValue;
        }

        // The last time the task fired (not before it was scheduled); DateTime.MinValue when none.
        public DateTime dtiGetWindowsSchedulerLastRun()
        {
            int nMinutes, nDays;
            DateTime created;
            if (!ReadTask(out nMinutes, out nDays, out created))
                return DateTime.MinValue;
            DateTime now = DateTime.Now;
            for (int day = 0; day <= 7; day++)
            {
                DateTime run = now.Date.AddDays(-day).AddMinutes(nMinutes);
                if (run <= now && run >= created && RunsOn(nDays, run.DayOfWeek))
                    return run;
            }
            return DateTime.MinValue;
        }

        // Days are the bits of DaysOfWeek (Sunday 1 ... Saturday 64); none or 128 means every day.
        private static bool RunsOn(int nDays, DayOfWeek day)
        {
            if (nDays <= 0 || (nDays & 128) != 0)
                return true;
            return (nDays & (1 << (int)day)) != 0;
        }

        private void SaveTask(int nMinutes, int nDays, bool bStart)
        {
            lock (_fileLock)
            {
                XmlDocument doc = LoadTasks();
                XmlElement task = (XmlElement)FindTask(doc, TaskName);
                if (task == null)
                {
                    task = doc.CreateElement("Task");
                    task.SetAttribute("name", TaskName);
                    task.SetAttribute("created", DateTime.Now.ToFileTime().ToString());
                    doc.DocumentElement.AppendChild(task);
                }
                task.SetAttribute("minutes", nMinutes.ToString());
                task.SetAttribute("days", nDays.ToString());
                task.SetAttribute("action", bStart ? "start" : "end");
                Settings.SaveXml(doc, TasksFilePath);
            }
        }

        private bool ReadTask(out int nMinutes, out int nDays)
        {
            DateTime created;
            return ReadTask(out nMinutes, out nDays, out created);
        }

        private bool ReadTask(out int nMinutes, out int nDays, out DateTime created)
        {
            nMinutes = 0;
            nDays = 0;
            created = DateTime.MinValue;
            lock (_fileLock)
            {
                XmlNode task = FindTask(LoadTasks(), TaskName);
                if (task == null)
                    return false;
                int.TryParse(task.Attributes["minutes"].Value, out nMinutes);
                int.TryParse(task.Attributes["days"].Value, out nDays);
                long createdTime;
                if (task.Attributes["created"] != null && long.TryParse(task.Attributes["created"].Value, out createdTime))
                    created = DateTime.FromFileTime(createdTime);
                return true;
            }
        }

        private static XmlDocument LoadTasks()
        {
            XmlDocument doc = new XmlDocument();
            if (File.Exists(TasksFilePath))
                doc.Load(TasksFilePath);
            if (doc.DocumentElement == null)
                doc.AppendChild(doc.CreateElement("Tasks"));
            return doc;
        }

        private static XmlNode FindTask(XmlDocument doc, string sTaskName)
        {
            foreach (XmlNode task in doc.DocumentElement.SelectNodes("Task"))
            {
                if (string.Equals(task.Attributes["name"].Value, sTaskName, StringComparison.OrdinalIgnoreCase))
                    return task;
            }
            return null;
        }
    }
}
