/*
 * Grasshopper data wrapper for TuningData. Write stores every field under its own key, and Read
 * builds a new TuningData from those same keys. Both return false instead of throwing when any
 * reader or writer call fails.
 */
#nullable enable

namespace Magpie.GH;

using System;
using Components;
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Kernel;

public class GH_Tuner : GH_Goo<TuningData>
{
    public override string TypeName { get; } = "Kernel Tuner";
    public override string TypeDescription { get; } = "Tuner for magpie machines";

    public GH_Tuner(TuningData tuningData)
        => Value = tuningData;

    public GH_Tuner()
    {
    }


    public override bool CastFrom(object source)
    {
        if (source is TuningData data)
        {
            Value = data;
            return true;
        }

        return base.CastFrom(source);
    }

    public override bool CastTo<Q>(ref Q target)
    {
        // Succeeds when Q is TuningData or a base type of it, handing out Value directly.
        if (typeof(Q).IsAssignableFrom(typeof(TuningData)))
        {
            target = (Q)(object)Value;
            return true;
        }

        return base.CastTo(ref target);
    }

    #region Serialization

    public override bool Read(GH_IReader reader)
    {
        try
        {
            // Keys are looked up by name, so the order of arguments here need not match the order
            // in Write. The iteration count lives under the key "inter", which Write must keep in
            // step with.
            Value = new TuningData((TuningType)reader.GetInt32("model"),
                                   reader.GetInt32("inter"),
                                   reader.GetInt32("seed"),
                                   reader.GetDouble("rate"),
                                   reader.GetDouble("alpha"),
                                   reader.GetDouble("a"), reader.GetDouble("b"),
                                   reader.GetDouble("c"),
                                   reader.GetBoolean("flag"),
                                   reader.GetInt32("pop"));
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public override bool Write(GH_IWriter writer)
    {
        try
        {
            writer.SetInt32("model", (int)Value.Model);
            writer.SetInt32("inter", Value.Iteration);
            writer.SetInt32("seed", Value.Seed);
            writer.SetInt32("pop", Value.Population);
            writer.SetDouble("rate", Value.LearningRate);
            writer.SetDouble("alpha", Value.Alpha);
            writer.SetDouble("b", Value.B);
            writer.SetDouble("c", Value.C);
            writer.SetDouble("a", Value.A);
            writer.SetBoolean("flag", Value.Flag);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    #endregion

    /// <summary>
    /// MemberwiseClone makes a shallow copy of the wrapper only.
    /// </summary>
    public override IGH_Goo Duplicate()
        => (IGH_Goo)MemberwiseClone();

    public override string ToString()
        => Value.ToString();

    public override bool IsValid => Value is not null;
}
