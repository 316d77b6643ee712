/*
 * Aborts a Cold Storage restore on the server: when shown, it sends an abort request for each
 * Cold Storage job of the restore (AbortCSJobHandler, one job id and source machine each) and
 * closes when all have been answered. Hidden, it does the same without showing itself.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Dalvonia;
using Dalvonia.CommonTypes;
using Dalvonia.Forms;
using LanreNor;

namespace QuavaNix
{
    public class AbortCSJob : Form
    {
        private RestoreWorkers _worker;

        public bool IsHidden { get; set; }

        public AbortCSJob()
        {
            DialogLayout.Build(this, GHelper.GetResourceString("IDS_ABORT_CS_JOB"), null);
            ControlBox = false;
            Shown += delegate
            {
                if (IsHidden)
                    Visible = false;
                new Thread(AbortJobs) { IsBackground = true, Name = "AbortCSJob" }.Start();
            };
        }

        public void SetWorker(RestoreWorkers worker)
        {
            _worker = worker;
        }

        private void AbortJobs()
        {
            try
            {
                MachineInfo machineInfo = _worker.GetMachineInfo();
                Settings settings = Settings.GetInstance();
                settings.LoadOnlineSettings(machineInfo.AccountEmail, machineInfo.AccountPassWord, machineInfo.MachineGUID, "", "", "", "");
                settings._Configurations.TempServiceURL = _worker.TempServer;
                foreach (KeyValuePair<string, string> job in new List<KeyValuePair<string, string>>(_worker.sColdStorageJobIDs))
                {
                    ManualResetEvent answered = new ManualResetEvent(false);
                    AbortCSJobHandler handler = new AbortCSJobHandler();
                    handler.eventAbortCSJobComplete += delegate(DalvoniaErrorCodes code)
                    {
                        CoreStaticMembers.ologger.LogToFile("Cold Storage job aborted: " + job.Key);
                        answered.Set();
                    };
                    handler.eventAbortCSJobError += delegate(DalvoniaErrorCodes code)
                    {
                        CoreStaticMembers.ologger.LogError("Failed aborting Cold Storage job " + job.Key + ": " + code);
                        answered.Set();
                    };
                    handler.SetSettings(settings);
                    handler.SetWorker(_worker);
                    handler.vSendOnlineHandlerRequest(machineInfo, job.Key, job.Value);
                    // The handler logs and drops a request it could not send, so the answer is
                    // awaited for a bounded time.
                    answered.WaitOne(TimeSpan.FromMinutes(2));
                }
            }
            catch (Exception ex)
            {
                CoreStaticMembers.ologger.LogException("Failed aborting Cold Storage jobs", ex);
            }
            try
            {
                BeginInvoke(new MethodInvoker(Close));
            }
            catch (InvalidOperationException)
            {
                // The program closed the dialog with its window meanwhile.
            }
        }
    }
}
