namespace Dalvonia.DataXMlHandler
{
    // The kinds of global rule DataXMLHandler reads from AutoExclude.xml and Filters.xml (whose
    // "type" is the item's: 0 file, 1 folder), as the scanner's exclude rules: a file rule excludes
    // the path itself; a folder rule (also the rules with masks, sizes or dates, and the app's own
    // folders) excludes the path with all it holds, whatever Data.xml selects.
    public static class ScanRule
    {
        public const Scanner.ExcludeRule ExcludeRule = Scanner.ExcludeRule.File;
        public const Scanner.ExcludeRule ExludeRuleWithNoSearachDataXML = Scanner.ExcludeRule.Folder;
    }
}
