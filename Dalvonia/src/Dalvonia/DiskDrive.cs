/*
 * Holds one drive's details in public fields that callers fill in: volume data, size and free
 * space, interface and serial data, and its DriveType.
 */
using System.IO;
using System.Management;

namespace Dalvonia
{
	/// <summary>
	/// Summary description for DiskDrive.
	/// </summary>
	public class DiskDrive
	{
		//logicaldisk instances
		public string MediaType, DriveLetter, VolumeName;
		public ulong Size, Freespace;

		//physicaldisk instances
		public string InterfaceType, PNPDeviceID, SerialNumber;

		public DriveType type;
		// constructor
		public DiskDrive()
		{
		}
	}
}
