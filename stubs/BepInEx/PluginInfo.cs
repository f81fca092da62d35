// Stand-in: the loaded plug-in's record - a plain stand-in of the BepInEx 5 plug-in loader, not the real one.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
