/*
 * Switches the global CPU mode in CoreStaticMembers.oSettings when the user goes away or comes
 * back. It reacts to session lock and unlock through the SessionSwitch system event. It also runs
 * a one-second timer that reads the time since the last keyboard or mouse input through
 * GetLastInputInfo. Both sources pass Suspend or Resume arguments they build themselves to
 * SystemEvents_PowerModeChanged, which saves the current mode and selects TurboMode on Suspend and
 * puts the saved mode back on Resume. Flags stop lock, unlock and idle changes from applying the
 * same Suspend or Resume twice, and vIntializeWindowsEventsListiners must run before
 * vStopWindowsEventsListiners because only it creates the timer.
 */
using System;
using System.Windows.Forms;
using System.Timers;
using System.Runtime.InteropServices;
using GenieLog;

namespace Dalvonia.CommonTypes
{
    class CPUModesHandler
    {
        /// <summary>
        /// Mode captured at the first applied Suspend and put back on the next Resume.
        /// </summary>
        eunmCPUMode enumLastCPUModeBeforeSuspend;

        /// <summary>
        /// Set once idle time reaches 60 seconds so the idle Suspend fires once per idle period,
        /// and cleared when input returns.
        /// </summary>
        bool bIdleTimeEncountered = false;
        bool bResumeCalled = false;

        /// <summary>
        /// Record the last session switch, so the idle path skips a Suspend the lock already
        /// applied and a Resume the unlock already applied.
        /// </summary>
        bool bSessionLockedFired = false;
        bool bSessionUnLockedFired = false;

        System.Timers.Timer oIdleTimer;

        /// <summary>
        /// Guards bListenersActive and the re-enabling of the timer between the stop method and the
        /// Elapsed handler, which runs on a pool thread.
        /// </summary>
        readonly object oTimerLock = new object();
        bool bListenersActive = false;
        /// <summary>
        /// Stays true from the first applied Suspend until a Resume, so a second Suspend, say idle
        /// and then lock, does not overwrite enumLastCPUModeBeforeSuspend with TurboMode.
        /// </summary>
        bool bSuspendApplied = false;

        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO
        {
            public static readonly int SizeOf = Marshal.SizeOf(typeof(LASTINPUTINFO));
            [MarshalAs(UnmanagedType.U4)]
            public Int32 cbSize;
            [MarshalAs(UnmanagedType.U4)]
            public Int32 dwTime;
        }
                
        /// <summary>
        /// Fills dwTime with the tick count, in milliseconds, of the last input event, and cbSize
        /// must hold the struct size before the call.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(out LASTINPUTINFO plii);

        public void vIntializeWindowsEventsListiners()
        {
            // Removing before adding keeps repeated calls from subscribing the handler twice,
            // which would run each lock or unlock twice.
            Microsoft.Win32.SystemEvents.SessionSwitch -= new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            Microsoft.Win32.SystemEvents.SessionSwitch += new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);

            if (oIdleTimer == null)
            {
                
                 oIdleTimer = new System.Timers.Timer();   
                oIdleTimer.Interval = 1000;
            oIdleTimer.Elapsed += new ElapsedEventHandler(oIdleTimer_Elapsed);
            }
            
            lock (oTimerLock)
            {
                bListenersActive = true;
                oIdleTimer.Enabled = true;
            }
        }

        public void vStopWindowsEventsListiners()
        {
            Microsoft.Win32.SystemEvents.SessionSwitch -= new Microsoft.Win32.SessionSwitchEventHandler(SystemEvents_SessionSwitch);

            lock (oTimerLock)
            {
                bListenersActive = false;
                oIdleTimer.Stop();
            }
        }

        void oIdleTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // The timer is off while the check runs so ticks cannot overlap, and it is turned back
            // on at the end only if the listeners are still active.
            oIdleTimer.Enabled = false;

            int idle = 0;
            LASTINPUTINFO input = new LASTINPUTINFO();
            input.cbSize = Marshal.SizeOf(input);
            input.dwTime = 0;

            if (GetLastInputInfo(out input))
            {
                int lastTick = input.dwTime;
                // Example: TickCount 125000 and dwTime 50000 give 75000 ms idle, which becomes 75
                // seconds below and takes the idle branch.
                idle = Environment.TickCount - lastTick;
            }
            // idle stays 0 when GetLastInputInfo fails, so the check is skipped for that tick.
            if (idle > 0)
            {
                int intIdleTime = idle / 1000;

                if (intIdleTime >= 60 && !bIdleTimeEncountered )//Idle time will be 1 minute
                {
                    bIdleTimeEncountered = true;

                    // A locked session already got its Suspend from the lock handler. Clearing
                    // bSessionUnLockedFired lets the later return from idle issue its Resume.
                    if (!bSessionLockedFired)
                    {
                        SystemEvents_PowerModeChanged(null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Suspend));
                        bSessionUnLockedFired = false;
                    }

                    bResumeCalled = false;

                    CoreStaticMembers.ologger.LogToFile(" IDLE TIME : ..... " + intIdleTime.ToString(), LogActionStatus.Debug, LogActionType.Default);
                }
                else if(intIdleTime < 60 && bIdleTimeEncountered)  
                {
                    intIdleTime = idle;

                    bIdleTimeEncountered = false;

                    // The Resume is skipped when an unlock already restored the mode, but
                    // bResumeCalled is still set so it is not tried again.
                    if (!bResumeCalled)
                    {
                        if (!bSessionUnLockedFired)
                        {
                        SystemEvents_PowerModeChanged(null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Resume));
                    }
                        bResumeCalled = true;
                }
            }
            }

            lock (oTimerLock)
            {
                // Without this check, a tick already running during vStopWindowsEventsListiners
                // would restart the timer after it was stopped.
                if (bListenersActive)
                {
                    oIdleTimer.Enabled = true;
                }
            }
        }

        void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            switch (e.Reason)
            {
                case Microsoft.Win32.SessionSwitchReason.SessionLock:
                    SystemEvents_PowerModeChanged(null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Suspend));
                   
                    bSessionLockedFired = true;
                    bSessionUnLockedFired = false;

                    CoreStaticMembers.ologger.LogToFile(" Session Lock : ..... " , LogActionStatus.Debug, LogActionType.Default);
                    break;
                case Microsoft.Win32.SessionSwitchReason.SessionUnlock:
                     SystemEvents_PowerModeChanged(null, new Microsoft.Win32.PowerModeChangedEventArgs(Microsoft.Win32.PowerModes.Resume));  
                
                    bSessionUnLockedFired = true;
                    bSessionLockedFired = false;

                    CoreStaticMembers.ologger.LogToFile(" Session UnLock : ..... " , LogActionStatus.Debug, LogActionType.Default);
                    break;
            }
        }
        

        public void vSwitchModes()
        {

        }

        void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            // When turbo is not allowed, the mode is set to SmartMode whatever the event, and the
            // saved mode and bSuspendApplied stay as they were.
            if (!AllowTurboMode())
            {
                CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.SmartMode;
            }
            else
            {
                if (e.Mode == Microsoft.Win32.PowerModes.Suspend)
                {
                    if (!bSuspendApplied)
                    {
                        enumLastCPUModeBeforeSuspend = CoreStaticMembers.oSettings.CPUMode;
                        bSuspendApplied = true;
                    }

                    CoreStaticMembers.oSettings.CPUMode = eunmCPUMode.TurboMode;

                    CoreStaticMembers.ologger.LogToFile("CPU mode changed to Turbo 1: " + Environment.StackTrace);

                }
                else if (e.Mode == Microsoft.Win32.PowerModes.Resume)
                {
                    // Resume always restores the saved mode and clears bSuspendApplied, so the
                    // next Suspend saves a fresh mode.
                    CoreStaticMembers.oSettings.CPUMode = enumLastCPUModeBeforeSuspend;
                    bSuspendApplied = false;

                    if (CoreStaticMembers.oSettings.CPUMode == eunmCPUMode.TurboMode)
                    {
                        CoreStaticMembers.ologger.LogToFile("CPU mode changed to Turbo 2: " + Environment.StackTrace);

                    }
                }
            }
        }
        /// <summary>
        /// Returns false only when the power line is offline, the charge status is not
        /// NoSystemBattery, the battery is not charging and the charge is at or below 20 percent.
        /// BatteryLifePercent is a fraction, so 0.15 becomes 15 and blocks turbo, while 0.35
        /// becomes 35 and allows it.
        /// </summary>
        private bool AllowTurboMode()
        {
            PowerLineStatus powerStatus = SystemInformation.PowerStatus.PowerLineStatus;
            BatteryChargeStatus batteryCharge = SystemInformation.PowerStatus.BatteryChargeStatus;
            
            bool battreyExist = batteryCharge == BatteryChargeStatus.NoSystemBattery;
            bool batteryCharging = batteryCharge == BatteryChargeStatus.Charging;
            bool onPaterPower = powerStatus == PowerLineStatus.Offline ? true : false;;
            int batteryPercent = (int)(SystemInformation.PowerStatus.BatteryLifePercent * 100);

            // The bitwise test also catches combined states such as High together with Charging,
            // which the equality test in batteryCharging misses.
            if ((batteryCharge & BatteryChargeStatus.Charging) == BatteryChargeStatus.Charging)
            {
                return true;
            }
            else if (onPaterPower && !batteryCharging && !battreyExist && batteryPercent <= 20)
            {
                return false;
            }
            else
            {
                return true;
            }
        }
    }
}
