/*
 * Decides whether the current network connection may be used for backup. It sorts each active
 * network interface into LAN, WiFi, 3G/PPP or Unknown, then checks those kinds against a bit mask
 * of allowed kinds taken from the configuration. The class also holds that mask: an integer with
 * one bit per kind, mirrored by three booleans that every setter keeps in step with it.
 * bIsConnectionTypeAllowed ties it together: it returns early for system backups, can reject
 * metered connections through a reflective Windows Runtime query, then builds a ConnectionsType
 * from the configured mask and tests the detected interfaces against it.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Reflection;

namespace Dalvonia
{
    public class ConnectionsType
    {
        /// <summary>
        /// Static, so IsConnectionMetered calls are serialized across every instance, not just
        /// within one object.
        /// </summary>
        private static object _meteredConnLock = new object();

        /// <summary>
        /// Values are distinct powers of two so they can be ORed into a mask; LAN|WiFi|PPPoE_3G is
        /// 1+2+4 = 7, the "everything allowed" value checked in bIsConnectionTypeAllowed.
        /// </summary>
        public enum ConnectionsTypeEnum
        {
            LAN = 1,
            WiFi = 2,
            PPPoE_3G = 4,
            Unknown = 8
        }

        public enum NetworkCostType
        {
            Unknown = 0,
            Unrestricted = 1,
            Fixed = 2,
            Variable = 3,
        }

        /// <summary>
        /// Each boolean mirrors one bit of nConnectionsTypes; the property setters below keep the
        /// two forms in sync.
        /// </summary>
        private bool bLAN;
        private bool bWiFi;
        private bool b3G;

        private int nConnectionsTypes;

        public ConnectionsType()
        {
        }

        /// <summary>
        /// Returns one entry per interface that is Up, so the same kind can appear several times.
        /// The list is never empty.
        /// </summary>
        private List<ConnectionsTypeEnum> GetConnectionType()
        {
            var retValue = new List<ConnectionsTypeEnum>();
            try
            {
                NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface card in nics)
                {
                    if (card.OperationalStatus == OperationalStatus.Up)
                    {
                        // The order of the tests matters. Wireless is checked first, then PPP, the
                        // raw type value 243 and the description keywords, and only then Ethernet.
                        // An Ethernet-typed adapter whose description contains "3g" or "dongle" is
                        // therefore counted as PPPoE_3G, not LAN.
                        if (card.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                        {
                            retValue.Add(ConnectionsTypeEnum.WiFi);
                        }
                        else if (card.NetworkInterfaceType == NetworkInterfaceType.Ppp ||
                                 (int) card.NetworkInterfaceType == 243 ||
                                 card.Description.ToLower().Contains("hspa") ||
                                 card.Description.ToLower().Contains("3g") ||
                                 card.Description.ToLower().Contains("hsdpa") ||
                                 card.Description.ToLower().Contains("dongle"))
                        {
                            retValue.Add(ConnectionsTypeEnum.PPPoE_3G);
                        }
                        else if (card.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            retValue.Add(ConnectionsTypeEnum.LAN);
                        }
                        else
                        {
                            // Any other Up interface, such as a loopback adapter, lands here;
                            // Unknown never matches an allowed-type bit.
                            retValue.Add(ConnectionsTypeEnum.Unknown);
                        }
                    }
                }

                // With no interface Up, a single Unknown is reported so callers always have
                // something to iterate and log.
                if (retValue.Count == 0)
                    retValue.Add(ConnectionsTypeEnum.Unknown);
            }
            catch
            {
                // On an enumeration failure Unknown is appended to whatever was already collected,
                // so partial results are kept.
                retValue.Add(ConnectionsTypeEnum.Unknown);
            }

            return retValue;
        }

        /// <summary>
        /// Returns true only when Windows reports the internet connection profile's cost as Fixed
        /// or Variable. Every failure path yields false, so an undetectable cost is treated as
        /// unmetered.
        /// </summary>
        public bool IsConnectionMetered()
        {
            lock (_meteredConnLock)
            {
                try
                {
                    // System backups skip the query entirely and are never treated as metered.
                    if (Settings.GetInstance().IsSystemBackup())
                        return false;

                    // Type.GetType returns null when the Windows Runtime type cannot be resolved,
                    // for example under Mono. The next line then throws, and the catch block logs
                    // it.
                    var networkInf =
                        Type.GetType("Windows.Networking.Connectivity.NetworkInformation, Windows, ContentType=WindowsRuntime");
                    var networkCostTyp =
                        Type.GetType("Windows.Networking.Connectivity.NetworkInformation, Windows, ContentType=WindowsRuntime");
                    var internetConnProfileMethodInfo = networkInf.GetTypeInfo().GetDeclaredMethod("GetInternetConnectionProfile");

                    // GetInternetConnectionProfile is static, so the target passed to Invoke is
                    // ignored. A null profile (no internet connection) makes the dynamic call
                    // below throw, which also ends in the catch block.
                    var internetConnectionProfile = internetConnProfileMethodInfo.Invoke(networkInf, null);

                    dynamic dInternetConnectionProfile = internetConnectionProfile;
                    dynamic connectionCost = dInternetConnectionProfile.GetConnectionCost();

                    // The cast relies on the local NetworkCostType numbering 0 to 3 matching the
                    // runtime's cost values.
                    NetworkCostType networkCostType = (NetworkCostType) connectionCost.NetworkCostType;


                    return (networkCostType == NetworkCostType.Fixed || networkCostType == NetworkCostType.Variable);
                }
                catch (Exception ex)
                {
                    // The failure is logged and execution falls through to return false.
                    Settings.GetInstance().WriteLogException("Exception detecting metered connection", ex);
                }


                return false;
            }
        }

        /// <summary>
        /// Returns true when at least one active interface's kind is in the configured allowed mask
        /// and the metered-connection rule does not block it.
        /// </summary>
        public bool bIsConnectionTypeAllowed()
        {
            // System backups are always allowed, before any interface detection or metered check.
            if (Settings.GetInstance().IsSystemBackup())
                return true;

            var settings = Settings.GetInstance();
            var nicTypeArray = GetConnectionType();

            // The metered check runs only when the configuration forbids backing up on metered
            // connections.
            if (!settings._Configurations.BackupOnMeteredConnection)
            {
                if (IsConnectionMetered())
                {
                    return false;
                }
            }

            // A mask of 0 is treated as "all three kinds". It is written back into the shared
            // configuration object, so later readers see 7 as well.
            if (settings._Configurations.AllowedConnectionsTypes == 0)
                settings._Configurations.AllowedConnectionsTypes = 7;

            // 7 means every kind is allowed, so the detected interfaces don't matter, even when
            // only Unknown was found.
            if (settings._Configurations.AllowedConnectionsTypes == 7)
                return true;

            // A temporary instance decodes the mask into IsLAN, IsWiFi and Is3G. For example, mask
            // 2 gives IsWiFi true and the other two false.
            ConnectionsType connectionsType = new ConnectionsType(settings._Configurations.AllowedConnectionsTypes);

            // Each detected kind is logged until the first allowed one is found. With mask 2 and
            // interfaces [LAN, WiFi], LAN is logged and skipped, then WiFi is logged and matches,
            // so the method returns true.
            foreach (ConnectionsTypeEnum nicType in nicTypeArray)
            {
                settings.WriteLog("Found connection: " + nicType.ToString());

                if (connectionsType.Is3G && nicType == ConnectionsTypeEnum.PPPoE_3G)
                    return true;

                if (connectionsType.IsLAN && nicType == ConnectionsTypeEnum.LAN)
                    return true;

                if (connectionsType.IsWiFi && nicType == ConnectionsTypeEnum.WiFi)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// ORs the kind's bit in through the nConnectionsType setter, so the booleans are refreshed
        /// too. Adding Unknown sets bit 8, which no boolean reflects.
        /// </summary>
        public void vAddConnectionType(ConnectionsTypeEnum connectionsType)
        {
            nConnectionsType = nConnectionsTypes | (int) connectionsType;
        }

        /// <summary>
        /// Goes through the nConnectionsType setter so the three booleans are derived from the
        /// mask, e.g. 5 yields IsLAN and Is3G.
        /// </summary>
        public ConnectionsType(int nConnectionsType)
        {
            this.nConnectionsType = nConnectionsType;
        }

        public bool IsLAN
        {
            get { return bLAN; }
            set
            {
                bLAN = value;
                if (bLAN)
                    nConnectionsTypes = nConnectionsTypes | (int)ConnectionsTypeEnum.LAN;
                else
                    nConnectionsTypes = nConnectionsTypes & ~(int)ConnectionsTypeEnum.LAN;
            }
        }

        public bool IsWiFi
        {
            get { return bWiFi; }
            set
            {
                bWiFi = value;
                if (bWiFi)
                    nConnectionsTypes = nConnectionsTypes | (int)ConnectionsTypeEnum.WiFi;
                else
                    nConnectionsTypes = nConnectionsTypes & ~(int)ConnectionsTypeEnum.WiFi;
            }
        }

        public bool Is3G
        {
            get { return b3G; }
            set
            {
                b3G = value;
                if (b3G)
                    nConnectionsTypes = nConnectionsTypes | (int)ConnectionsTypeEnum.PPPoE_3G;
                else
                    nConnectionsTypes = nConnectionsTypes & ~(int)ConnectionsTypeEnum.PPPoE_3G;
            }
        }

        /// <summary>
        /// The setter stores the whole mask and recomputes all three booleans from it. Bits outside
        /// 1, 2 and 4 are kept in the integer but have no boolean.
        /// </summary>
        public int nConnectionsType
        {
            get { return nConnectionsTypes; }
            set
            {
                nConnectionsTypes = value;
                bLAN = System.Convert.ToBoolean(nConnectionsTypes & (int)ConnectionsTypeEnum.LAN);
                bWiFi = System.Convert.ToBoolean(nConnectionsTypes & (int)ConnectionsTypeEnum.WiFi);
                b3G = System.Convert.ToBoolean(nConnectionsTypes & (int)ConnectionsTypeEnum.PPPoE_3G);
            }
        }

        /// <summary>
        /// False when none of the three kinds is set, e.g. for a mask of 0 or 8.
        /// </summary>
        public bool IsValidConnection()
        {
            if (!IsLAN && !IsWiFi && !Is3G)
            {
                return false;
            }

            return true;
        }
    }
}
