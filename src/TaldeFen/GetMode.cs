/*
 * Two ways a title is obtained: free or paid.
 */
namespace TaldeFen
{
    public enum GetMode
    {
        Free,
        Pay
    }
}
