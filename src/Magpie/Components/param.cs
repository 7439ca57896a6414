/*
 * Describes tunable learner settings and tuning choices. paramsData.CreateParam maps a setting
 * code to a value kind (number, integer or boolean). Through the two-argument constructor it pulls
 * the help text from the static Describe table, so every code it accepts needs a Describe entry.
 * TuningMODEL pairs a tuning type with a flag and compares by those two fields.
 */
using System.Collections.Generic;

namespace Magpie.Components
{
    public class paramsData
    {
        public string Name;
        public string Desc;
        public ParamType Type;
        /// <summary>
        /// Unknown codes fall back to a numeric setting named "XXX" with placeholder text instead
        /// of throwing, so callers see the name change rather than an exception.
        /// </summary>
        public static paramsData CreateParam(string code)
        {
            paramsData n;
            switch (code)
            {
                case "Alpha": n = new paramsData(ParamType.NUM, code); break;
                case "Adjustment": n = new paramsData(ParamType.NUM, code); break;
                case "Radius": n = new paramsData(ParamType.NUM, code); break;
                case "Momentum": n = new paramsData(ParamType.NUM, code); break;
                case "Decay": n = new paramsData(ParamType.NUM, code); break;
                // Greek-letter codes are matched exactly, so "α" and "Alpha" are separate settings
                // with different descriptions.
                case "α": n = new paramsData(ParamType.NUM, code); break;
                case "β": n = new paramsData(ParamType.NUM, code); break;
                case "Seed": n = new paramsData(ParamType.INT, code); break;
                case "Population": n = new paramsData(ParamType.INT, code); break;
                case "BiPolarity": n = new paramsData(ParamType.BOOL, code); break;
                case "Jacobean": n = new paramsData(ParamType.BOOL, code); break;
                default: n = new paramsData(ParamType.NUM, "XXX"); break;
            }
            return n;
        }

        /// <summary>
        /// Help text keyed by code and read by the two-argument constructor. "γ" has an entry here
        /// although CreateParam has no case for it.
        /// </summary>
        private static Dictionary<string, string> Describe = new Dictionary<string, string>
        {
            { "Alpha", "Activation's Sigmoid's alpha value. = 1.0" },
            { "Seed", "Generator's' random seed" },
            { "Decay", "The Weight Decay constant of the learning algorithm. = 0.001" },
            { "BiPolarity", "The activation function\nTrue: BipolarSigmoid Function (Default)\nFalse: Sigmoid Function" },
            { "Radius",  "Adaptive-Radius = 1,  \n Determines the amount of neurons to be updated around GetWinner neuron. Neurons, which are in the circle of specified radius, are updated during the learning procedure. Neurons, which are closer to the GetWinner neuron, get more update." },
            { "Adjustment","The value by which the learning rate is adjusted when searching for the minimum cost surface. Default value is 10." },
            { "α", "[Learner's Alpha] The importance of Square sum of network weights in cost function = 0" },
            { "β", "[Learner's Beta] The square sum of network Error in cost function = 1" },
            { "γ", "[Learner's Gamma] The number of effective parameters being used by the network as determined by the Bayesian regularization. = 0" },
            { "Population", "Size of genetic population. Default=100" },
            { "Momentum", "[0, 1] The value determines the portion of previous weight's update  to use on current iteration. Weight's update values are calculated on  each iteration depending on neuron's error. The momentum specifies the amount of update to use from previous iteration and the amount of update to use from current iteration. If the value is equal to 0.1, for example, then 0.1 portion of previous update and 0.9 portion of current update are used to update weight's value. Default = 0.3" },
            { "Jacobean", "The Jacobean computation method used by the Levenberg-Marquardt.\n\nFalse: [BackPropagation]  Computes the Jacobean using back-propagation for the chain rule of calculus. This is the preferred way of computing the Jacobean.\n\nTrue:  [Finite Differences]   Computes the Jacobean using approximation by finite differences. This method is slow in comparison with back-propagation and should be used only for debugging or comparison purposes." },
            { "XXX", "XXXXXXXXXXXX" }
        };

        /// <summary>
        /// Starts empty and is not set by either constructor here.
        /// </summary>
        public string NameValues = "";
        public paramsData(ParamType type, string name, string desc)
        {
            this.Name = name;
            this.Desc = desc;
            this.Type = type;
        }
        /// <summary>
        /// Looks the name up in Describe, so a name missing from the table throws
        /// KeyNotFoundException.
        /// </summary>
        public paramsData(ParamType type, string name)
        {
            this.Name = name;
            this.Desc = Describe[name];
            this.Type = type;
        }
    }
    /// <summary>
    /// The parameterless constructor sets TYPE to TuningType.NAN and ALPHA to false, while the
    /// typed constructor defaults ALPHA to true.
    /// </summary>
    public class TuningMODEL
    {
        public TuningType TYPE;
        public bool ALPHA;
        /// <summary>
        /// Equality is by TYPE and ALPHA values, so two separately built models with equal fields
        /// compare equal with ==.
        /// </summary>
        public static bool operator ==(TuningMODEL a, TuningMODEL b) => a.TYPE == b.TYPE && a.ALPHA == b.ALPHA;
        public static bool operator !=(TuningMODEL a, TuningMODEL b) => !(a == b);
        public TuningMODEL()
        {
            this.TYPE = TuningType.NAN;
            this.ALPHA = false;
        }
        public TuningMODEL(TuningType  type, bool  alpha = true)
        {
            this.TYPE = type;
            this.ALPHA = alpha;
        }
    }
}
