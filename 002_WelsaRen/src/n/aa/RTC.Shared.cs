namespace n.aa
{
    using static WelsaRen.Dependencies;

    /// <summary>
    /// Holds one shared instance per service; the static constructor builds them all on first
    /// access to any member, and the CLR runs it once, thread-safely.
    /// </summary>
    internal static class DependenciesImplementation
    {
        internal readonly static IED25519 Ed25519;
        internal readonly static IMD5 Md5;
        internal readonly static IAES Aes;
        internal readonly static IZip Zip;
        /// <summary>
        /// Never set here; starts at zero.
        /// </summary>
        internal static int InitState;

        static DependenciesImplementation()
        {
            DependenciesImplementation.Ed25519 = new WelsaRen.DependenciesImplementation.baj();
            DependenciesImplementation.Md5 = new WelsaRen.DependenciesImplementation.bak();
            DependenciesImplementation.Aes = new WelsaRen.DependenciesImplementation.bal();
            DependenciesImplementation.Zip = new WelsaRen.DependenciesImplementation.bbl();
        }
    }
}
