/*
 * The window's string table (DalvoniaResource.resx beside this file, embedded as
 * Dalvonia.DalvoniaResource.resources), read by GHelper.GetResourceString.
 */
using System.Resources;

namespace Dalvonia
{
    public static class DalvoniaResource
    {
        private static ResourceManager _resourceManager;

        public static bool GetResInstance(ref ResourceManager res)
        {
            if (_resourceManager == null)
                _resourceManager = new ResourceManager("Dalvonia.DalvoniaResource", typeof(DalvoniaResource).Assembly);
            res = _resourceManager;
            return res != null;
        }
    }
}
