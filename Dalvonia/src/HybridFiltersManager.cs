/*
 * Loads hybrid filter rules from an XML file into a sorted dictionary and answers whether a given
 * file path is covered by them. Init reads the settings flag and, if it is on, parses the file;
 * IsInitialized records whether parsing succeeded. IsFileIncludedInHybrid walks the filters in
 * PathComparer order, deeper paths first, so more specific folder rules decide before broader
 * ones. With the feature off every path passes; with it on but loading failed, every path is
 * rejected.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using Dalvonia.CommonTypes;
using System;
using LanreNor;
using ZetaLongPaths;
namespace Dalvonia
{
	/// <summary>
	/// Orders paths by separator count, highest first, then case-insensitively, so more deeply
	/// nested paths come first.
	/// </summary>
	internal class PathComparer : IComparer<string>
	{
		#region Public methods
		public int Compare(string X, string Y)
		{
			int count = SlashCounter(X);
			int count2 = SlashCounter(Y);
			if (count > count2)
			{
				return -1;
			}
			if (count >= count2)
			{
				return string.Compare(X, Y, StringComparison.OrdinalIgnoreCase);
			}
			return 1;
		}

		public static int SlashCounter(string stPath)
		{
			int num = 0;
			// The last character is skipped, so a trailing separator is not counted: C:\a\b\
			// counts 2 and C:\a\ counts 1, and Compare then puts C:\a\b\ first.
			for (int i = 0; i < stPath.Length - 1; i++)
			{
				if (stPath[i] == '/' || stPath[i] == '\\')
				{
					num++;
				}
			}
			return num;
		}
		#endregion
	}
	public class HybridFiltersManager
	{
		#region Properties
		public bool IsInitialized
		{
			get;
			set;
		}
		#endregion

		#region Public methods
		/// <summary>
		/// Must run before IsFileIncludedInHybrid. With filters disabled, IsInitialized stays
		/// false, which the query never reaches because it checks the settings flag first.
		/// </summary>
		public void Init()
		{
			IsInitialized = false;
			if (_settings._Configurations.EnableHybridFilters)
			{
				IsInitialized = LoadHybridFilters();
			}
		}

		private bool LoadHybridFilters()
		{
			string hybridFiltersPath = _settings._DalvoniaPaths.HybridFiltersPath;
			try
			{
				if (!ZlpIOHelper.FileExists(hybridFiltersPath))
				{
					throw new Exception(string.Format("File does not exist: {0}", hybridFiltersPath));
				}
				XmlDocument xmlDocument = new XmlDocument();
				// Keeps the loader from resolving external DTDs or entities.
				xmlDocument.XmlResolver = null;
				xmlDocument.Load(hybridFiltersPath);
				XmlNodeList xmlNodeList = xmlDocument.SelectNodes("HybridFilters/Filter");
				if (xmlNodeList == null)
				{
					throw new Exception("Could not load Hybrid filters");
				}
				foreach (XmlNode xmlNode in xmlNodeList)
				{
					if (!string.IsNullOrEmpty(xmlNode.InnerText))
					{
						HybridFilter item = new HybridFilter
						{
							Path = xmlNode.InnerText
						};
						if (xmlNode.Attributes != null)
						{
							// A missing Type attribute or the value 0 means File; any other value
							// means Folder.
							item.Type = ((xmlNode.Attributes["Type"] != null) ? ((xmlNode.Attributes["Type"].InnerText != "0") ? HybridFilterType.Folder : HybridFilterType.File) : HybridFilterType.File);
							if (item.Type == HybridFilterType.Folder && !item.IsAllFiles)
							{
								item.Path = PathHelper.AddBS(item.Path);
							}
							if (xmlNode.Attributes["Mask"] != null)
							{
								item.Mask = xmlNode.Attributes["Mask"].InnerText;
							}
							if (xmlNode.Attributes["MaskType"] != null)
							{
								item.MaskType = ((xmlNode.Attributes["MaskType"].InnerText != "0") ? HybridFilterMaskType.Include : HybridFilterMaskType.Exclude);
							}
							if (xmlNode.Attributes["IsRegEx"] != null)
							{
								item.IsRegEx = (xmlNode.Attributes["IsRegEx"].InnerText == "1");
							}
							// Wildcard masks are turned into regex text so both mask kinds share
							// one compiled Regex.
							if (!string.IsNullOrEmpty(item.Mask) && !item.IsRegEx)
							{
								item.Mask = RegexMaker.ConvertWildCardsToRegEx(item.Mask);
								item.IsRegEx = true;
							}
							if (!string.IsNullOrEmpty(item.Mask))
							{
								item.RegularExpression = new Regex(item.Mask);
							}
						}
						// Keys are lower-cased paths; when two entries share a path, the first one
						// read wins.
						if (!_filtersList.ContainsKey(item.Path.ToLower()))
						{
							_filtersList[item.Path.ToLower()] = item;
						}
					}
				}
				return true;
			}
			catch (Exception exception)
			{
				CoreStaticMembers.ologger.LogException("Failed reading Hybrid+ filters", exception);
				// Discards filters added before the failure, so a partial set is not queried
				// later.
				_filtersList = new SortedDictionary<string, HybridFilter>(new PathComparer());
			}
			return false;
		}

		public bool IsFileIncludedInHybrid(string path)
		{
			if (!_settings._Configurations.EnableHybridFilters)
			{
				return true;
			}
			if (!IsInitialized)
			{
				CoreStaticMembers.ologger.LogError("Hybrid filters are not initialized");
				return false;
			}
			if (string.IsNullOrEmpty(path))
			{
				return false;
			}
			foreach (HybridFilter value in _filtersList.Values)
			{
				switch (value.Type)
				{
				case HybridFilterType.File:
					if (string.Compare(value.Path, path, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return true;
					}
					continue;
				default:
					continue;
				case HybridFilterType.Folder:
					break;
				}
				// Folder filters match when the path starts with the folder path, ignoring case;
				// the all-files filter matches every path.
				if (string.Compare(value.Path, 0, path, 0, value.Path.Length, true) != 0 && !value.IsAllFiles)
				{
					continue;
				}
				if (!string.IsNullOrEmpty(value.Mask))
				{
					// An Include mask settles the result at the first matching folder, whether or
					// not the regex matches. An Exclude mask settles it only on a match; otherwise
					// later filters are tried.
					switch (value.MaskType)
					{
					case HybridFilterMaskType.Include:
						return value.RegularExpression.IsMatch(path);
					case HybridFilterMaskType.Exclude:
						if (value.RegularExpression.IsMatch(path))
						{
							string errorEntry = string.Format("File: \"{0}\" is excluded from hybrid", path);
							CoreStaticMembers.ologger.LogError(errorEntry);
							return false;
						}
						break;
					}
				}
			}
			// No filter rejected the path, which includes the case where no filter matched at all.
			return true;
		}
		#endregion

		#region Fields
		private readonly Settings _settings = Settings.GetInstance();

		private SortedDictionary<string, HybridFilter> _filtersList = new SortedDictionary<string, HybridFilter>(new PathComparer());
		#endregion
	}
}
