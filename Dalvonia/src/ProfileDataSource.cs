using System.Xml;

namespace Dalvonia
{
    //a class that is defining a framework for the creation of a profile
    abstract class ProfileDataSource
    {
        protected XmlDocument m_policyXML;
        protected ProfileDataSource()
        {
        }

        public abstract Profile CreateProfile(string name, bool bUsePluginName);
    }
}
