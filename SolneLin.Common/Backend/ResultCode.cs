/*
 * Outcome of a backend call; results start Failed in NewsFeedService.
 */
namespace SolneLin.Common.Backend
{
    public enum ResultCode
    {
        Succeeded,
        Failed
    }
}
