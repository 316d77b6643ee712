namespace LanreNor
{
    // The name of the OnlineApi action that carries a ClientXml request to the server's meta functions.
    public enum MetaActions
    {
        MetaFunction
    }

    // The meta-function requests (the <Action> of the ClientXml) named by enum member.
    public enum DalvoniaRequestActions
    {
        Activate,
        ActivateSQLMachine,
        ArchiveMachine
    }

    // The SubErrorCode the server sends with ACTIVATION_ERR_SEAT_LICENSE_EXCEEDED.
    public enum SeatsExceededSubError
    {
        SUB_ERRORCODE_MAX_SEATS_EXCEEDED = 1,
        SUB_ERRORCODE_ARCHIVE_MAX_SEATS_EXCEEDED = 2,
        SUB_ERRORCODE_VAULT_MAX_SEATS_EXCEEDED = 3
    }
}
