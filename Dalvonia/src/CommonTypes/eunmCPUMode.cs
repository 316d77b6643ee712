/*
 * Two CPU modes, numbered implicitly: SmartMode is 0 and the default, TurboMode is 1.
 */
namespace Dalvonia.CommonTypes
{
    using System.Runtime.CompilerServices;

    public enum eunmCPUMode
    {
        SmartMode,
        TurboMode
    }
}
