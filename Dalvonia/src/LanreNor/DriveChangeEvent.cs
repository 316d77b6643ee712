/*
 * Pairs a drive change type with the System.IO.DriveInfo of the affected drive; both stay settable
 * after construction.
 */
using System;
using System.IO;

namespace LanreNor
{

    public class DriveChangeEvent
    {
        private DriveChangeType _type;
        private DriveInfo _info;
        
        public DriveChangeType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public DriveInfo Info
        {
            get { return _info; }
            set { _info = value; }
        }
        public DriveChangeEvent(DriveChangeType type, DriveInfo info)
        {
            _type = type;
            _info = info;
        }
        
    }

}
