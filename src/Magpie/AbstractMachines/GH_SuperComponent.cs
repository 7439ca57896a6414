/*
 * Gives Grasshopper components a button-bearing attributes object, an AttButt built from the
 * component, and three abstract hooks for double-click and button release that subclasses must
 * supply. ButName defaults to "Commit" unless the four-argument constructor replaces it.
 * AddValuList creates a value list, places it to the left of the component and wires it into an
 * input, but only when that input has no source yet.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Special;
using Grasshopper.Kernel.Types;
using Magpie.Properties;

namespace Magpie.AbstractMachines
{


    public abstract class GH_SuperComponent : Components.OtherComponent
    {
        protected AttButt m_attributeWithButton;

        public string ButName = "Commit";


        public GH_SuperComponent(string name, string nickname, string des)
            : base(name, nickname, des)
        {
        }

        public GH_SuperComponent(string name, string nickname, string des, string butname)
            : base(name, nickname, des)
        {
            ButName = butname;
        }



        public abstract void OnDoubleClick();
        public abstract void OnReleaseButton();
        public abstract void AfterDoubleClick();



        public override void CreateAttributes()
        {
            // The same AttButt instance goes into both m_attributes and m_attributeWithButton, so
            // subclasses can reach it through the typed field without casting.
            m_attributes = m_attributeWithButton = new AttButt(this);
        }


        /// <summary>
        /// Each value defaults to its name wrapped in double quotes, so the name A is paired with
        /// the value "A", quotes included.
        /// </summary>
        protected GH_ValueList AddValuList(int index, IEnumerable<String> names)
            => AddValuList(index, names, names.Select(i => "\"" + i + "\""));

        protected GH_ValueList AddValuList(int index, IEnumerable<String> names, IEnumerable<String> values)
        {
            // Returning null when the input already has a source keeps an existing wire in place
            // and stops repeated calls from stacking up lists.
            if (Params.Input[index].Sources.Count > 0) return null;

            var list = new GH_ValueList();
            list.CreateAttributes();
            // After the check above the source count is zero, so the d * 30 offset in the Y
            // coordinate adds nothing here.
            var d = Params.Input[index].SourceCount;
            // X is the component's left edge minus the list width minus 30, so the list's right
            // edge ends 30 units left of the component, level with the input.
            list.Attributes.Pivot = new PointF(Attributes.DocObject.Attributes.Bounds.Left - list.Attributes.Bounds.Width - 30,
                Params.Input[index].Attributes.Bounds.Y + d * 30);
            list.ListItems.Clear();
            // Names and values are paired by index; a values sequence with fewer items than names
            // makes ElementAt throw.
            for (var j = 0; j < names.Count(); j++)
                list.ListItems.Add(new GH_ValueListItem(names.ElementAt(j), values.ElementAt(j)));
            // The list is added to the document before it is wired as a source of the input.
            OnPingDocument().AddObject(list, false);
            Params.Input[index].AddSource(list);

            return list;
        }
    }




}
