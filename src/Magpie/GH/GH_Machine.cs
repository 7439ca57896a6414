/*
 * Grasshopper data wrapper for an IMachine that casts machines in and out and saves them to files.
 * Write stores the model kind, the serialized kernel bytes and two tuning values A and R. For
 * neural models it also stores iteration, loss, activation, input and output domains, and
 * classifier labels. Read reads the same keys and rebuilds the machine through the two Create
 * factories.
 */
using Grasshopper.Kernel.Types;
using GH_IO.Serialization;
using Magpie.AbstractMachines;
using Magpie.Types;

namespace Magpie.GH;

using static MODEL;

public class GH_Machine : GH_Goo<IMachine>
{
    public override bool IsValid => Value is not null;

    public override string TypeName =>
        $"Magpie Kernel [{Value?.GetType().Name ?? "(Undefined)"}]";

    public override string TypeDescription => "Neural Machine";

    public GH_Machine()
    {
    }

    public GH_Machine(IMachine a)
        => Value = a;

    public override bool CastFrom(object source)
    {
        if (source is IMachine machine)
        {
            Value = machine;
            return true;
        }

        return base.CastFrom(source);
    }

    public override bool CastTo<Q>(ref Q target)
    {
        // The check succeeds when Q is IMachine or a base of it, such as object, so the machine is
        // handed out as is.
        if (typeof(Q).IsAssignableFrom(typeof(IMachine)))
        {
            target = (Q)(object)Value;
            return true;
        }

        return base.CastTo(ref target);
    }

    #region Serialization

    public override bool Read(GH_IReader reader)
    {
        // The model, matrix, A and R keys are read for every model, which is why Write always sets
        // A and R.
        var Model = (MODEL)reader.GetInt32("model");
        var matrix = reader.GetByteArray("matrix");
        var tuningA = reader.GetInt32("A");
        var tuningR = reader.GetDouble("R");
        if (Kernel.Utilities.IsNeural(Model))
        {
            // The four neural models share one branch; only Classifier also reads labels.
            switch (Model)
            {
                case Vanilla:
                case Classifier:
                case Boltzmann:
                case Kohonen:
                {
                    double[] I = reader.GetDoubleArray("inputdomains");
                    double[] O = reader.GetDoubleArray("outputdomains");
                    string[] L = null;
                    if (Model == Classifier)
                    {
                        // For Classifier, A is the label count, and the labels are stored under
                        // "label" at indices 0 to A-1.
                        L = new string[tuningA];
                        for (var i = 0; i < tuningA; i++)
                            L[i] = reader.GetString("label", i);
                    }

                    var net = Create(Model, matrix, I, O, L, tuningA, tuningR);
                    var iter = 0;
                    var loss = 0.0;
                    // Iteration, loss and activation are optional, so files without them still
                    // load, with the machine's defaults.
                    if (reader.TryGetInt32("iter", ref iter)
                        && reader.TryGetDouble("loss", ref loss))
                        net.SetProcess(iter, loss);
                    // An activation is applied only when the key exists, so without it the machine
                    // keeps its default ACTIVATION.
                    var activation = 0;
                    if (reader.TryGetInt32("activation", ref activation))
                        net.ACTIVATION = (ActivationType)activation;
                    Value = net;
                }
                    break;
            }
        }
        else
            Value = Create(Model, matrix);

        return base.Read(reader);
    }

    public override bool Write(GH_IWriter writer)
    {
        // An unrecognized machine type gives NAN, which Read cannot turn back into a machine.
        var Model = Kernel.Utilities.GetModel(Value);
        writer.SetInt32("model", (int)Model);
        writer.SetByteArray("matrix", Value.SerializeMachine());

        // The meaning of "A" and "R" depends on the model. For Vanilla, A is the tuning type; for
        // Classifier, the label count; for Kohonen, A is the column count, negative for an elastic
        // net, and R the radius. Boltzmann leaves both at zero.
        var tuningA = 0; // external tuning number....
        var tuningR = 0.0; //external tuning fraction

        if (Kernel.Utilities.IsNeural(Model))
        {
            var M = Value as INeuralMachine;
            writer.SetInt32("iter", M.Iteration);
            writer.SetDouble("loss", M.Loss);
            writer.SetInt32("activation", (int)M.ACTIVATION);
            switch (Model)
            {
                case Vanilla:
                {
                    // For Vanilla, A stores the tuning type as an int, which Create casts back to
                    // TuningType.
                    tuningA = (int)(Value as VanillaMachine).TuningModel;
                    break;
                }
                case Classifier:
                {
                    var classifier = Value as ClassifierMachine;
                    tuningA = classifier.TableOfLables.Length;
                    for (var i = 0; i < tuningA; i++)
                        writer.SetString("label", i, classifier.TableOfLables[i]);
                    break;
                }
                case Kohonen:
                {
                    var kohonen = Value as Machine.DistanceMachine;
                    // Elasticity is carried in the sign of A: an elastic net with 5 columns is
                    // written as -5. Create passes A on unchanged to DistanceMachine.
                    tuningA = kohonen.IsElastic ? -kohonen.Cols : kohonen.Cols;
                    tuningR = kohonen.CalculativeRadius;
                    break;
                }
            }

            // The domains are stored flat as T0,T1 pairs, as produced by SerializeDomains.
            writer.SetDoubleArray("inputdomains", M.SerializeInDomains());
            writer.SetDoubleArray("outputdomains", M.SerializeOutDomains());
        }

        // These are written for every model, with non-neural ones and Boltzmann keeping 0 and 0.0.
        writer.SetInt32("A", tuningA);
        writer.SetDouble("R", tuningR);

        return base.Write(writer);
    }

    #endregion

    /// <summary>
    /// MemberwiseClone makes a shallow copy of the wrapper, so the copy's Value refers to the same
    /// machine object.
    /// </summary>
    public override IGH_Goo Duplicate()
        => (IGH_Goo)MemberwiseClone();

    public override string ToString()
        => Value?.ToString() ?? "Invalid Neural Machine";

    /// <summary>
    /// Builds a neural machine from its saved bytes and restores its domains. A and R are read per
    /// model as Write encodes them, and any other model gives null without setting domains.
    /// </summary>
    public static INeuralMachine Create(MODEL model, byte[] matrix,
        double[] indomains, double[] outdomain, string[] labels, int A,
        double R)
    {
        INeuralMachine neuralMachine = model switch
        {
            Boltzmann => new BoltzmanMachine(matrix),
            Kohonen => new Machine.DistanceMachine(matrix, A, R),
            Vanilla => new VanillaMachine(matrix, (Components.TuningType)A),
            Classifier => new ClassifierMachine(matrix, labels),
            _ => null
        };

        if (neuralMachine is not null)
            neuralMachine.SetDomains(indomains, outdomain);

        return neuralMachine;
    }

    /// <summary>
    /// Rebuilds the non-neural Clustering and PCA machines from bytes; any other model gives null.
    /// </summary>
    public static IMachine Create(MODEL model, byte[] matrix)
        => model switch
        {
            Clustering => new ClusterMachine(matrix),
            PCA => new Machine.PCAMachine(matrix),
            _ => null
        };
}
