/*
 * Enumerates activation functions, learner algorithms and network model kinds; Identity and
 * Evolutionary must stay last because components wrap integer inputs by their last member.
 */
namespace Magpie.Types
{
    public enum ActivationType
    {
        Gaussian,
        Bernouli,
        Sigmoid,
        BiSigmoid,
        ReLu,
        Linear,
        Threshold,
        Identity
    };

    public enum LearnerType
    {
        Back_Propagation,
        Resilient_Backpropagation,
        Levenberg_Marquardt,
        Delta_Rule,
        Evolutionary
    };

    /// <summary>
    /// Models of Neural-Networks.
    /// </summary>
    public enum MODEL : int { Vanilla, Boltzmann, Classifier, Kohonen, Clustering, PCA, NAN }
}
