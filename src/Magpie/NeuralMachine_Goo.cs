/*
 * Grasshopper data wrapper that carries a BaseNeuralMachine between components. It casts to and
 * from the raw machine and stores only the Type value when written to a file. As text it shows the
 * model name with its iteration count and loss.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using System;

namespace Magpie
{
    public class NeuralMachine_Goo : GH_Goo<BaseNeuralMachine>
    {
        public Func<double[], object> Compute;
        public NType Type;
        public NeuralMachine_Goo() : base() { }
        public NeuralMachine_Goo(BaseNeuralMachine baseNeuralMachine) : base()
        {
            m_value = baseNeuralMachine;
        }
        #region casting

        public override bool CastFrom(object source)
        {
            if (source is BaseNeuralMachine t)
            {
                m_value = t;
                return true;
            }
            else
                return base.CastFrom(source);
        }
        /// <summary>
        /// Succeeds for any target type the machine type can be assigned to, such as
        /// BaseNeuralMachine itself or object.
        /// </summary>
        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(BaseNeuralMachine)))
            {
                target = (Q)(object)m_value;
                return true;
            }
            else
                return base.CastTo(ref target);
        }

        #endregion
        #region Serialization

        /// <summary>
        /// Only the "type" integer is read and written here; everything else is left to the base
        /// class.
        /// </summary>
        public override bool Read(GH_IO.Serialization.GH_IReader reader)
        {
            Type = (NType)reader.GetInt32("type");

            return base.Read(reader);
        }
        public override bool Write(GH_IO.Serialization.GH_IWriter writer)
        {
            writer.SetInt32("type", (int)Type);

            return base.Write(writer);
        }

        #endregion
        /// <summary>
        /// MemberwiseClone makes a shallow copy, so the duplicate refers to the same machine
        /// instance and the same delegates as the original.
        /// </summary>
        public override IGH_Goo Duplicate()
        {
            return (IGH_Goo)MemberwiseClone();
        }

        public override string ToString()
        {
            return m_value == null ? TypeName : $"{m_value.Model}\n[{m_value.ITERATION}]  {m_value.LOSS}";
        }
        public override bool IsValid => !(m_value == default);

        public override string TypeName => m_value?.Model??"Neural Machine";
        public override string TypeDescription => "Neural Machine";
        public double[] Matrix => GetMatrix();
        private Func<double[]> GetMatrix;
    }
}
