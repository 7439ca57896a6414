/*
 * Registers the plugin with Grasshopper, supplying its name, icon and description.
 */
using Grasshopper.GUI.Canvas;

namespace Magpie
{
    public class MagpiesInfo : Grasshopper.Kernel.GH_AssemblyInfo
    {
        #region Properties
        public override string Name => "Magpie";
        public override System.Drawing.Bitmap Icon => Properties.Resources.mn24w;
        public override string Description => "ML toolkit for Grasshopper";
        /// <summary>
        /// Grasshopper identifies the plugin by this fixed GUID, so it must not change between
        /// builds.
        /// </summary>
        public override System.Guid Id => new System.Guid("69215110-08B7-44AF-8BCD-C782B53FDD58");
        public override string AuthorName => "Alex Sample";
        public override string AuthorContact => "alex.sample@mail.example";
        public override string Version => "0.4.3";
        public override string AssemblyName => "Birch Works";

        #endregion
    }
}
