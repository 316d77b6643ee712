// The result of a test connection to a SQL Server (DBBackup.sConnectToServer).
public class ConnectingData
{
    public bool IsSucceeded { get; set; }
    public string ResultMessage { get; set; }
}
