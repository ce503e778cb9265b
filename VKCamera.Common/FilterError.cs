/*
 * Names the ApplyFilter step that failed, passed to its error callback.
 */
namespace VKCamera.Common
{
    public enum FilterError
    {
        TextureLoad,
        TextureRender,
        ResultLoad,
        CallbackInvoke
    }
}
