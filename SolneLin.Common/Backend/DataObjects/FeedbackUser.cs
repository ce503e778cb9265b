/*
 * Holds one long, owner_id, and has no behaviour of its own.
 */
namespace SolneLin.Common.Backend.DataObjects
{
    public class FeedbackUser
    {
        public long owner_id { get; set; }
    }
}
