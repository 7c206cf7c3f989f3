/*
 * A one-method callback contract whose implementers are sent OnFailedOver.
 */
namespace Seq.Cluster
{
    interface IFailOverListener
    {
        void OnFailedOver();
    }
}
