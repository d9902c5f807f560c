/*
 * A settable holder for two integer API values and a UsesGcm flag.
 */
using MvvmCross.Platform.IoC;
using Akavache;

namespace TorvoVik.Core.Server
{
    public class ServerConfiguration
    {
        public int ServerApi { get; set; }
        public int HttpApi { get; set; }
        public bool UsesGcm { get; set; }
    }
}
