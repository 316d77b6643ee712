using System;

namespace Dalvonia
{
    public class DaysOfWeek
    {
        public enum enumDaysOfTheWeek
        {
            Sunday = 1,
            Monday = 2,
            Tuesday = 4,
            Wednesday = 8,
            Thursday = 16,
            Friday = 32,
            Saturday = 64,
            AllDays = 128
        }

        private bool bSunday;
        private bool bMonday;
        private bool bTuesday;
        private bool bWednesday;
        private bool bThursday;
        private bool bFriday;
        private bool bSaturday;
        private bool bAllDays;

        private int nDaysofWeek;

        public void vAddDay(enumDaysOfTheWeek enumDaysOfWeek)
        {
            DaysofWeek = nDaysofWeek | (int) enumDaysOfWeek;
        }

        public DaysOfWeek(int nDaysofWeek)
        {
            DaysofWeek = nDaysofWeek;
        }

        public bool IsSunday
        {
            get { return bSunday; }
            set
            {
                bSunday = value;
                if (bSunday)
                    nDaysofWeek = nDaysofWeek | 1;
                else
                    nDaysofWeek = nDaysofWeek & -2;
            }
        }

        public bool IsMonday
        {
            get { return bMonday; }
            set
            {
                bMonday = value;
                if (bMonday)
                    nDaysofWeek = nDaysofWeek | 2;
                else
                    nDaysofWeek = nDaysofWeek & -3;
            }
        }

        public bool IsTuesday
        {
            get { return bTuesday; }
            set
            {
                bTuesday = value;
                if (bTuesday)
                    nDaysofWeek = nDaysofWeek | 4;
                else
                    nDaysofWeek = nDaysofWeek & -5;
            }
        }

        public bool IsWednesday
        {
            get { return bWednesday; }
            set
            {
                bWednesday = value;
                if (bWednesday)
                    nDaysofWeek = nDaysofWeek | 8;
                else
                    nDaysofWeek = nDaysofWeek & -9;
            }
        }

        public bool IsThursday
        {
            get { return bThursday; }
            set
            {
                bThursday = value;
                if (bThursday)
                    nDaysofWeek = nDaysofWeek | 16;
                else
                    nDaysofWeek = nDaysofWeek & -17;
            }
        }

        public bool IsFriday
        {
            get { return bFriday; }
            set
            {
                bFriday = value;
                if (bFriday)
                    nDaysofWeek = nDaysofWeek | 32;
                else
                    nDaysofWeek = nDaysofWeek & -33;
            }
        }

        public bool IsSaturday
        {
            get { return bSaturday; }
            set
            {
                bSaturday = value;
                if (bSaturday)
                    nDaysofWeek = nDaysofWeek | 64;
                else
                    nDaysofWeek = nDaysofWeek & -65;
            }
        }

        public bool IsAllDays
        {
            get { return bAllDays; }
            set
            {
                bAllDays = value;
                if (bAllDays)
                    nDaysofWeek = nDaysofWeek | 128;
                else
                    nDaysofWeek = nDaysofWeek & -129;
            }
        }

        public int DaysofWeek
        {
            get { return nDaysofWeek; }
            set
            {
                nDaysofWeek = value;
                bSunday = System.Convert.ToBoolean(nDaysofWeek & (int) 1); //Sunday
                bMonday = System.Convert.ToBoolean(nDaysofWeek & (int) 2); //Monday
                bTuesday = System.Convert.ToBoolean(nDaysofWeek & (int) 4);
                bWednesday = System.Convert.ToBoolean(nDaysofWeek & (int) 8);
                bThursday = System.Convert.ToBoolean(nDaysofWeek & (int) 16);
                bFriday = System.Convert.ToBoolean(nDaysofWeek & (int) 32);
                bSaturday = System.Convert.ToBoolean(nDaysofWeek & (int) 64);
                bAllDays = System.Convert.ToBoolean(nDaysofWeek & (int) 128);
            }
        }
    }
}
