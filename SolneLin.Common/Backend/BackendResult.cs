namespace SolneLin.Common.Backend
{
    /// <summary>
    /// A backend call's outcome: its code, of type E, and the data R it returned on success.
    /// </summary>
    public class BackendResult<R, E>
    {
        public E ResultCode { get; set; }

        public R ResultData { get; set; }
    }
}
