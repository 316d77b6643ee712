namespace Dalvonia.Core.OCR
{
    public class Languages
    {
        public enum LanguagesEnum
        {
            /// <summary>
            /// "Unknown"
            /// </summary>
            Unknown,
            None = Unknown,
            /// <summary>
            /// Arabic
            /// </summary>
            Arabic,
            /// <summary>
            /// Brazilian
            /// </summary>
            Brazilian, 
            /// <summary>
            /// Danish
            /// </summary>
            Danish, 
            /// <summary>
            /// German
            /// </summary>
            German, 
            /// <summary>
            /// English
            /// </summary>
            English, 
            /// <summary>
            /// Spanish
            /// </summary>
            Spanish, 
            /// <summary>
            /// Finnish
            /// </summary>
            Finnish, 
            /// <summary>
            /// French
            /// </summary>
            French, 
            /// <summary>
            /// Hebrew
            /// </summary>
            Hebrew, 
            /// <summary>
            /// Hindi
            /// </summary>
            Hindi, 
            /// <summary>
            /// Italian
            /// </summary>
            Italian, 
            /// <summary>
            /// Japanese
            /// </summary>
            Japanese, 
            /// <summary>
            /// Korean
            /// </summary>
            Korean, 
            /// <summary>
            /// Dutch
            /// </summary>
            Dutch, 
            /// <summary>
            /// Norwegian
            /// </summary>
            Norwegian, 
            /// <summary>
            /// Portuguese
            /// </summary>
            Portuguese, 
            /// <summary>
            /// Russian
            /// </summary>
            Russian, 
            /// <summary>
            /// Swedish
            /// </summary>
            Swedish, 
            /// <summary>
            /// Turkish
            /// </summary>
            Turkish, 
            /// <summary>
            /// Chinese
            /// </summary>
            Chinese
        }
    }
}
