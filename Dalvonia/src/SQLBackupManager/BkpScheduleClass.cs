using System;
using System.Collections.Generic;
using System.Xml;

namespace Dalvonia.SQLBackupManager
{
    // One schedule of a SQL backup job. A job is one XML file in SQLJobSettingsPath:
    // <SQLBackupJob>
    //   <JobID/> <Location/> (the folder the backup files are written to) <ColdStorage>False</ColdStorage>
    //   <Servers><Server Name="MACHINE\INSTANCE"><Database>name</Database>...</Server>...</Servers>
    //   <Complete><RunNow/><RunEveryHours/><EveryHours/><EveryMins/></Complete>
    //   <Diff><IsDBDiff/><RunEveryHoursDiff/><RunEveryHoursDiffVal/><RunEveryMinsDiffVal/></Diff>
    //   <Trans><Trans/><RunEveryHoursTrans/><RunEveryHoursTransVal/><RunEveryMinsTrans/></Trans>
    // </SQLBackupJob>
    public class BkpScheduleClass
    {
        public string JobID { get; set; }
        public SharedClass.BackupType BkpType { get; set; }
        public string Location { get; set; }
        public bool ColdStorage { get; set; }
        public Dictionary<string, List<string>> ServerDBs { get; set; }

        public BkpScheduleClass()
        {
            ServerDBs = new Dictionary<string, List<string>>();
        }

        // The schedules of the job document: one per Complete, Diff and Trans element it has.
        public BkpScheduleClass[] arrLoadXML(XmlDocument oDocument)
        {
            XmlNode root = oDocument.DocumentElement;
            List<BkpScheduleClass> schedules = new List<BkpScheduleClass>();

            XmlNode node = root.SelectSingleNode("Complete");
            if (node != null)
            {
                BkpScheduleComp comp = new BkpScheduleComp();
                comp.RunNow = bNodeValue(node, "RunNow");
                comp.RunEveryHours = bNodeValue(node, "RunEveryHours");
                comp.EveryHours = nNodeValue(node, "EveryHours");
                comp.EveryMins = nNodeValue(node, "EveryMins");
                schedules.Add(comp);
            }

            node = root.SelectSingleNode("Diff");
            if (node != null)
            {
                BkpScheduleDiff diff = new BkpScheduleDiff();
                diff.IsDBDiff = bNodeValue(node, "IsDBDiff");
                diff.RunEveryHoursDiff = bNodeValue(node, "RunEveryHoursDiff");
                diff.RunEveryHoursDiffVal = nNodeValue(node, "RunEveryHoursDiffVal");
                diff.RunEveryMinsDiffVal = nNodeValue(node, "RunEveryMinsDiffVal");
                schedules.Add(diff);
            }

            node = root.SelectSingleNode("Trans");
            if (node != null)
            {
                BkpScheduleTrans trans = new BkpScheduleTrans();
                trans.Trans = bNodeValue(node, "Trans");
                trans.RunEveryHoursTrans = bNodeValue(node, "RunEveryHoursTrans");
                trans.RunEveryHoursTransVal = nNodeValue(node, "RunEveryHoursTransVal");
                trans.RunEveryMinsTrans = nNodeValue(node, "RunEveryMinsTrans");
                schedules.Add(trans);
            }

            foreach (BkpScheduleClass schedule in schedules)
            {
                schedule.JobID = sNodeValue(root, "JobID");
                schedule.Location = sNodeValue(root, "Location");
                schedule.ColdStorage = bNodeValue(root, "ColdStorage");
                foreach (XmlNode serverNode in root.SelectNodes("Servers/Server"))
                {
                    List<string> databases = new List<string>();
                    foreach (XmlNode dbNode in serverNode.SelectNodes("Database"))
                    {
                        databases.Add(dbNode.InnerText);
                    }
                    schedule.ServerDBs.Add(serverNode.Attributes["Name"].Value, databases);
                }
            }

            return schedules.ToArray();
        }

        private static string sNodeValue(XmlNode parent, string name)
        {
            XmlNode node = parent.SelectSingleNode(name);
            return node != null ? node.InnerText : null;
        }

        private static bool bNodeValue(XmlNode parent, string name)
        {
            string value = sNodeValue(parent, name);
            return !string.IsNullOrEmpty(value) && Convert.ToBoolean(value);
        }

        private static int nNodeValue(XmlNode parent, string name)
        {
            string value = sNodeValue(parent, name);
            return string.IsNullOrEmpty(value) ? 0 : Convert.ToInt32(value);
        }
    }

    // The full backup schedule of a job.
    public class BkpScheduleComp : BkpScheduleClass
    {
        public bool RunNow { get; set; }
        public bool RunEveryHours { get; set; }
        public int EveryHours { get; set; }
        public int EveryMins { get; set; }

        public BkpScheduleComp()
        {
            BkpType = SharedClass.BackupType.Complete;
        }
    }

    // The differential backup schedule of a job.
    public class BkpScheduleDiff : BkpScheduleClass
    {
        public bool IsDBDiff { get; set; }
        public bool RunEveryHoursDiff { get; set; }
        public int RunEveryHoursDiffVal { get; set; }
        public int RunEveryMinsDiffVal { get; set; }

        public BkpScheduleDiff()
        {
            BkpType = SharedClass.BackupType.Diff;
        }
    }

    // The transaction log backup schedule of a job.
    public class BkpScheduleTrans : BkpScheduleClass
    {
        public bool Trans { get; set; }
        public bool RunEveryHoursTrans { get; set; }
        public int RunEveryHoursTransVal { get; set; }
        public int RunEveryMinsTrans { get; set; }

        public BkpScheduleTrans()
        {
            BkpType = SharedClass.BackupType.Trans;
        }
    }
}
