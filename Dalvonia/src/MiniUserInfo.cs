/*
 * Holds an account's plan type, computer usage, computer capacity and ColdCap value.
 */
using System;

namespace Dalvonia
{
    public class MiniUserInfo
    {
        public OnlineSettings.PlanType PlanType;
        public int UsedComputers;
        public int ComputersCapacity;
        public UInt64 ColdCap;
    }
}
