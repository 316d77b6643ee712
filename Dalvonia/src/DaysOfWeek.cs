/*
 * Wraps a day-of-week bit mask as an integer plus one boolean per bit, so a schedule can be read
 * or edited either as a number or day by day. The DaysofWeek setter and the constructor decode the
 * whole mask into the booleans; each per-day setter sets or clears just its own bit, keeping both
 * forms consistent. vAddDay ORs a further day into the mask.
 */
using System;

namespace Dalvonia
{
    public class DaysOfWeek
    {
        /// <summary>
        /// One bit per day from Sunday = 1 to Saturday = 64; for example 34 = 2 + 32 selects Monday
        /// and Friday. AllDays is a separate bit 128, not the sum of the seven days.
        /// </summary>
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

        /// <summary>
        /// The mask that the boolean fields below always mirror.
        /// </summary>
        private int nDaysofWeek;

        public void vAddDay(enumDaysOfTheWeek enumDaysOfWeek)
        {
            // Goes through the DaysofWeek property rather than the field so every boolean is
            // recomputed; adding Tuesday to 34 gives 38.
            DaysofWeek = nDaysofWeek | (int) enumDaysOfWeek;
        }

        /// <summary>
        /// Decodes the initial mask via the property setter so the booleans start in step with it.
        /// </summary>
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
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Sunday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Sunday;
            }
        }

        public bool IsMonday
        {
            get { return bMonday; }
            set
            {
                bMonday = value;
                if (bMonday)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Monday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Monday;
            }
        }

        public bool IsTuesday
        {
            get { return bTuesday; }
            set
            {
                bTuesday = value;
                if (bTuesday)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Tuesday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Tuesday;
            }
        }

        public bool IsWednesday
        {
            get { return bWednesday; }
            set
            {
                bWednesday = value;
                if (bWednesday)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Wednesday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Wednesday;
            }
        }

        public bool IsThursday
        {
            get { return bThursday; }
            set
            {
                bThursday = value;
                if (bThursday)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Thursday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Thursday;
            }
        }

        public bool IsFriday
        {
            get { return bFriday; }
            set
            {
                bFriday = value;
                if (bFriday)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Friday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Friday;
            }
        }

        public bool IsSaturday
        {
            get { return bSaturday; }
            set
            {
                bSaturday = value;
                if (bSaturday)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.Saturday;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.Saturday;
            }
        }

        /// <summary>
        /// Touches only bit 128. Selecting all seven days individually gives 127 and leaves
        /// IsAllDays false, and setting it does not change the day bits.
        /// </summary>
        public bool IsAllDays
        {
            get { return bAllDays; }
            set
            {
                bAllDays = value;
                if (bAllDays)
                    nDaysofWeek = nDaysofWeek | (int)enumDaysOfTheWeek.AllDays;
                else
                    nDaysofWeek = nDaysofWeek & ~(int)enumDaysOfTheWeek.AllDays;
            }
        }

        public int DaysofWeek
        {
            get { return nDaysofWeek; }
            set
            {
                // Every boolean, including bAllDays, is reassigned from the new mask, so flags
                // from an earlier value never linger.
                nDaysofWeek = value;
                bSunday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Sunday);
                bMonday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Monday);
                bTuesday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Tuesday);
                bWednesday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Wednesday);
                bThursday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Thursday);
                bFriday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Friday);
                bSaturday = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.Saturday);
                bAllDays = System.Convert.ToBoolean(nDaysofWeek & (int)enumDaysOfTheWeek.AllDays);
            }
        }
    }
}
