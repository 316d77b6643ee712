using System;
using System.Collections.Generic;

namespace Dalvonia
{
    using System;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

    /// <summary>
/// Arguments class
/// </summary>
/// 
    [Serializable]
public class Arguments
{
    // Variables
    public StringDictionary Parameters;

    public List<string> OriginalKeys;

    public int GetCount()
    {
        if (Parameters == null)
            return 0;
        return Parameters.Count;
    }

    public string GetValue(string sArg)
    {
        if (Parameters == null)
            return string.Empty;
        if (Parameters.ContainsKey(sArg))
        {
            return Parameters[sArg];
        }
        return string.Empty;
    }

    /// <summary>
    /// Retrieve a parameter value if it exists
    /// (overriding C# indexer property)
    /// </summary>
    public string this[string Param]
    {
        get
        {
            return (Parameters[Param]);
        }
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public Arguments(string[] Args)
    {
        Parameters = new StringDictionary();
        OriginalKeys = new List<string>();

        Regex Spliter = new Regex(@"^-|^/", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        Regex Remover = new Regex("^['\"]?(.*?)['\"]?$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        string Parameter = null;
        string[] Parts;
        List<string> strList;

        // Valid parameters forms:
        // {-,/}param{ ,=,:}((",')value(",'))
        // Examples: 
        // -param1 value1 --param2 /param3:"Test-:-work" 
        //   /param4=happy -param5 '--=nice=--'
        foreach (string Txt in Args)
        {
            // Look for new parameters {-,/}
            Parts = Spliter.Split(Txt, 3);

            if (Parts.Length > 2)
            {
                strList = new List<string>(Parts);
                for (int i = strList.Count - 1; i >= 0; i--)
                {
                    if (string.IsNullOrEmpty(strList[i]))
                    {
                        strList.RemoveAt(i);
                    }
                }
                Parts = strList.ToArray();
            }

            switch (Parts.Length)
            {
                // Found a value (for the last parameter found (space separator))
                case 1:
                    if (Parameter != null)
                    {
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parts[0] = Remover.Replace(Parts[0], "$1");

                            Parameters.Add(Parameter, Parts[0]);
                            OriginalKeys.Add(Parameter);
                        }
                        Parameter = null;
                    }
                    break;

                // Found just a parameter
                case 2:
                    // The last parameter is still waiting. 
                    // With no value, set it to true.
                    if (Parameter != null)
                    {
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parameters.Add(Parameter, "true");
                            OriginalKeys.Add(Parameter);
                        }
                    }
                    Parameter = Parts[1];
                    break;

                // Parameter with value 
                // (Found just a parameter but just now we found another(wo waiting), 
                // Add the old one first with value true)
                case 3:
                    // The last parameter is still waiting. 
                    // With no value, set it to true.
                    if (Parameter != null)
                    {
                        if (!Parameters.ContainsKey(Parameter))
                        {
                            Parameters.Add(Parameter, "true");
                            OriginalKeys.Add(Parameter);
                        }
                    }

                    // NOW PROCESSING THE NEW PARAMETER
                    Parameter = Parts[1];

                    // Remove possible enclosing characters (",')
                    if (!Parameters.ContainsKey(Parameter))
                    {
                        Parts[2] = Remover.Replace(Parts[2], "$1");
                        Parameters.Add(Parameter, Parts[2]);
                        OriginalKeys.Add(Parameter);
                    }

                    Parameter = null;
                    break;
            }
        }

        // In case a parameter is still waiting
        if (!string.IsNullOrEmpty(Parameter))
        {
            if (!Parameters.ContainsKey(Parameter))
            {
                Parameters.Add(Parameter, "true");
                OriginalKeys.Add(Parameter);
            }
        }
    }
}
}
