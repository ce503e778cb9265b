/*
 * Holds one long, from_id, and has no behaviour of its own.
 */
namespace SolneLin.Common.Backend.DataObjects
{
    public class Comment
    {
        public long from_id { get; set; }
    }
}
