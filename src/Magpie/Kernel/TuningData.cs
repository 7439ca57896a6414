/*
 * Holds one immutable set of training hyperparameters and renders it as a one-line summary. The
 * constructor copies every argument into readonly fields and then builds Description once, so
 * ToString returns that cached text. For supplies per-model defaults, and GetHashCode folds most
 * fields into one integer.
 */
using Accord.Math;
using Magpie.Components;

namespace Magpie.Kernel
{
    public class TuningData
    {

        public readonly double Alpha;
        /// <summary>
        /// A, B and C are generic slots whose meaning depends on Model. Contrastive_Divergence
        /// reads A and B as momentum and decay, SOM reads A as a radius factor, and
        /// Levenberg_Marquardt reads them as α, β and adjustment.
        /// </summary>
        public readonly double A;
        public readonly double B;
        public readonly double C;
        public readonly double LearningRate;
        public readonly int Iteration;
        public readonly int Seed;
        public readonly int Population;
        public readonly TuningType Model;
        public readonly bool Flag ;
        private readonly string Description;

        public override string ToString()=>Description;
        public TuningData(TuningType model, int iteration, int seed,
            double learningRate, double alpha, double a, double b, double c, bool flag, int population)
        { 
            Model = model;
	        Iteration = iteration;
	        Seed = seed;
	        LearningRate = learningRate;
	        Alpha = alpha;
	        A = a;
	        B = b;
	        C = c;
            Flag = flag;
            Population = population;
            // Flag only changes the method name for two models. For Classifier, true gives
            // BipolarSigmoid and false gives Sigmoid. For Levenberg_Marquardt, true gives
            // FiniteDifferences and false gives BackPropagation. Every other model gets an empty
            // name.
            var method = model == TuningType.Classifier
                ? (Flag ? "BipolarSigmoid" : "Sigmoid")
                : (model == TuningType.Levenberg_Marquardt
                    ? Flag ? "FiniteDifferences" : "BackPropagation"
                    : "");
            // Each model prints only the fields it uses. A Model value with no case here makes the
            // switch expression throw during construction.
            Description = Model switch
            {
                TuningType.Classifier =>
                    $"{model} with {method}" +
		            $"  Iteration={Iteration} Seed={Seed} Alpha={Alpha:0.00}" +
                    $" LearningRate={LearningRate:0.00} Adjustment={C:0.00}",
                TuningType.Contrastive_Divergence =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Alpha={Alpha:0.00}"+
		            $" LearningRate={LearningRate:0.00} Momentum={A:0.00}"+
		            $" Decay={B:0.00} ",
                TuningType.SOM =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Seed={Seed}"+
		            $" LearningRate={LearningRate:0.00} Radius={A:0.00}",
                TuningType.BackPropagation =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Seed={Seed} Alpha={Alpha:0.00}"+
		            $" LearningRate={LearningRate:0.00} Momentum={A:0.00}",
                TuningType.Levenberg_Marquardt =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Seed={Seed} Alpha={Alpha:0.00}"+
		            $" LearningRate={LearningRate:0.00} JacobianMethod={method}"+
		            $" α={A:0.00} β={B:0.00} Adjustment={C:0.00}",
                TuningType.Evolutionary =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Population={Population}" +
		            $" Seed={Seed} Alpha={Alpha:0.00} LearningRate={LearningRate:0.00} Momentum={A:0.00}",
                TuningType.Delta_Rule =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Seed={Seed} Alpha={Alpha:0.00}"+
		            $" LearningRate={LearningRate:0.00}" ,
                TuningType.Resilient_BackPropagation =>
                    $"{Model}" +
		            $"  Iteration={Iteration} Seed={Seed} Alpha={Alpha:0.00}"+
		            $" LearningRate={LearningRate:0.00}",
                TuningType.NAN => $"{Model}Unknown Data",
            };
        }

        /// <summary>
        /// Levenberg_Marquardt gets only 20 iterations, while the others get 2000. SOM gets A = 1,
        /// so DistanceMachine's Radius(t.A) keeps the computed radius as is. Unlisted models get A
        /// = B = 0.3 and a population of 50.
        /// </summary>
        public static TuningData For(TuningType t)
        {   
            return t switch
            {
                TuningType.Contrastive_Divergence=>new TuningData(t, 2000, 5,0.1, 1, 0.2, 0.0001, 0.5, false, 0),
                TuningType.Levenberg_Marquardt=>new TuningData(t, 20, 5,0.1, 1, 0, 1, 0.1, false, 0),
                TuningType.SOM=>new TuningData(t, 2000, 5,0.1, 1, 1, 0.5, 0.5, false, 0),
                _=>new TuningData(t, 2000, 5, 0.1, 1, 0.3, 0.3, 0.5, false, 50)
            };
        }

        public override int GetHashCode()
        {
            // Model and Iteration are left out, so settings that differ only in those collide. The
            // offsets 1, 9 and 73 keep equal A, B and C from cancelling: without them, A == B
            // would XOR to zero.
            return Seed ^
                LearningRate.GetHashCode() ^
                Alpha.GetHashCode() ^
                (A.GetHashCode()+1) ^
                (Flag ? 25 : 62) ^
                (B.GetHashCode()+9) ^ 
                (C.GetHashCode()+73)^
                Population;
        }
    }
}
