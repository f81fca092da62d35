// Stand-in: the loaded plug-in's record - a plain stand-in of the BepInEx 5 plug-in loader, not the real one.
using System.Collections.Generic;

namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        /// <summary>The file the plug-in was loaded from.</summary>
        public string Location { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }
}
