// Stand-in for AlphaVSS (Alphaleonis.Win32.Vss, the managed wrapper of the Windows Volume Shadow
// Copy Service): VssFactoryProvider, IVssFactory. Linux has no shadow copies, so the factory hands
// out backup components whose snapshot of a volume is the volume itself.
namespace Alphaleonis.Win32.Vss
{
    public interface IVssFactory
    {
        IVssBackupComponents CreateVssBackupComponents();
    }

    public class VssFactoryProvider
    {
        private static readonly VssFactoryProvider _default = new VssFactoryProvider();

        public static VssFactoryProvider Default
        {
            get { return _default; }
        }

        public IVssFactory GetVssFactory()
        {
            return new VssFactory();
        }

        private class VssFactory : IVssFactory
        {
            public IVssBackupComponents CreateVssBackupComponents()
            {
                return new VssBackupComponents();
            }
        }
    }
}
