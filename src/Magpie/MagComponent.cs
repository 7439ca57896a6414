/*
 * Base classes for the plugin's Grasshopper components. Every component is placed in the same
 * category. The neural variant adds a Retrainable toggle that is stored with the document. It also
 * adds a hash check that tells derived components whether to build a fresh machine or keep
 * training the current one.
 */
using Magpie.Properties;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Magpie.AbstractMachines;
using System;
using Magpie.Kernel;
using Magpie.Components;

namespace Magpie
{
    public abstract class MagComponent : GH_Component
    {
        /// <summary>
        /// Category and subcategory are fixed, so all derived components share one tab.
        /// </summary>
        public MagComponent(string name, string nickname, string desc) : base(name, nickname, desc, "Extra", "MagpieMachines")
        {
        }
    }

    public abstract class NeuralComponents<T> : MagComponent, ITunableComponent
        where T : INeuralMachine
    {
        public bool IsLive; private int m_hash;

        #region LogicalProperties
        public sealed override GH_Exposure Exposure => GH_Exposure.secondary;
        public T Machine { get; protected set; }
        #endregion
        public NeuralComponents(string name, string nickname, string desc) : base(name, nickname, desc)
        {
        }

        public abstract TuningMODEL Model { get; }

        #region Override Functions
        public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
        {
            base.AppendAdditionalMenuItems(menu);
            // Reads the stored flag again so the check mark matches the value saved with the
            // document.
            this.IsLive = this.GetValue("live", true);
            var menuItem = Menu_AppendItem(menu, "Retrainable", itemClick, true, this.IsLive);
            menuItem.ToolTipText = "The machine will be retrained with either the same or new data if the hyperparameters remain unchanged. ";
        }

        protected override void BeforeSolveInstance()
        {
            // Refreshes IsLive from the stored value before each solve, because the menu toggle
            // only writes that value.
            this.IsLive = this.GetValue("live", true);
        }

        private void itemClick(object sender, EventArgs eventArgs)
        {
            this.RecordUndoEvent("Change Mode");
            this.SetValue("live", !this.IsLive);
            // Expiring with recompute reruns the solution, so the new mode takes effect at once.
            this.ExpireSolution(true);
        }

        public override void CreateAttributes()
        {
            this.m_attributes = new AttNeural<T>(this);
        }
        #endregion

        #region private methods
        /// <summary>
        /// When the toggle is off, every call reports a new machine. When it is on, the hashed
        /// hyperparameters are compared with the last hash: calling with (10, 3) twice gives true
        /// and then false, and switching to (12, 3) gives true and stores the new hash.
        /// </summary>
        protected bool IsNewMachine(params int[] list)
        {
            if (!this.IsLive)
                return true;
            int newHash = Utilities.GenerateHash(list);
            if (newHash == this.m_hash)
                return false;
            this.m_hash = newHash;
            return true;
        }
        #endregion
    }
}
