namespace OnlineManager.CommonTypes
{
    // The name of the OnlineApi action that carries a ClientXml request to the server's meta functions.
    public enum OnlineApiMetaFunction
    {
        MetaFunction
    }
}
