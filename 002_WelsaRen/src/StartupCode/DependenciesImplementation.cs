/*
 * Holds one shared instance each of the Ed25519, MD5, AES and zip services, all created together
 * by the static constructor.
 */
namespace WelsaRen.StartupCode
{
    using static WelsaRen.Dependencies;

    internal static class DependenciesImplementation
    {
        internal readonly static IED25519 Ed25519;
        internal readonly static IMD5 Md5;
        internal readonly static IAES Aes;
        internal readonly static IZip Zip;
        internal static int InitState;

        /// <summary>
        /// The runtime runs this once, before the first field access, so readers never see these
        /// readonly fields unset.
        /// </summary>
        static DependenciesImplementation()
        {
            DependenciesImplementation.Ed25519 = new WelsaRen.DependenciesImplementation.ED25519Implementation();
            DependenciesImplementation.Md5 = new WelsaRen.DependenciesImplementation.MD5Implementation();
            DependenciesImplementation.Aes = new WelsaRen.DependenciesImplementation.AESImplementation();
            DependenciesImplementation.Zip = new WelsaRen.DependenciesImplementation.ZipImplementation();
        }
    }
}
