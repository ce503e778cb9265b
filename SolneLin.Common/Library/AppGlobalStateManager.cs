namespace SolneLin.Common.Library
{
    /// <summary>
    /// The app's global state. Sign-in is the app's: it sets the user, server and token.
    /// </summary>
    public class AppGlobalStateManager
    {
        public static AppGlobalStateManager Current { get; } = new AppGlobalStateManager();

        /// <summary>
        /// 0 while no user is signed in.
        /// </summary>
        public long LoggedInUserId { get; set; }

        public GlobalState GlobalState { get; } = new GlobalState();
    }
}
